// Stand-in for UnityEngine, written for this plug-in: ConfigurableJoint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis = new Vector3(0f, 1f, 0f);
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion yMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion zMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularXMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularYMotion = ConfigurableJointMotion.Free;
        public ConfigurableJointMotion angularZMotion = ConfigurableJointMotion.Free;
        public SoftJointLimit lowAngularXLimit;
        public SoftJointLimit highAngularXLimit;
        public SoftJointLimit angularYLimit;
        public SoftJointLimit angularZLimit;
        public SoftJointLimitSpring angularXLimitSpring;
        public SoftJointLimitSpring angularYZLimitSpring;
        public JointDrive angularXDrive;
        public JointDrive angularYZDrive;
        public JointProjectionMode projectionMode;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }
}

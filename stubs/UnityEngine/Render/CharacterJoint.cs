// Stand-in for UnityEngine, written for this plug-in: CharacterJoint.
using System;
using UnityEngine.Rendering;
using System.Collections.Generic;

namespace UnityEngine
{
    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis = new Vector3(0f, 1f, 0f);
        public SoftJointLimit lowTwistLimit;
        public SoftJointLimit highTwistLimit;
        public SoftJointLimit swing1Limit;
        public SoftJointLimit swing2Limit;
        public SoftJointLimitSpring twistLimitSpring;
        public SoftJointLimitSpring swingLimitSpring;
        public bool enableProjection;
        public float projectionDistance = 0.1f;
        public float projectionAngle = 180f;
    }
}

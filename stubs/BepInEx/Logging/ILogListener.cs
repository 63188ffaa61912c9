// Stand-in for BepInEx, written for this plug-in: ILogListener.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Logging
{
    public interface ILogListener
    {
    }
}

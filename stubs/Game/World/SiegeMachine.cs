// Stand-in for the game, written for this plug-in: SiegeMachine.
using System;
using System.Collections.Generic;
using UnityEngine;

public class SiegeMachine : MonoBehaviour
{
}

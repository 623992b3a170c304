/*
 * Declares an empty MonoBehaviour component with no fields or methods.
 */
using System;
using UnityEngine;
using Random = UnityEngine.Random;

public class CoinSetting : MonoBehaviour
{
}

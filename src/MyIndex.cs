/*
 * Holds a single public integer on whatever GameObject carries it.
 */
using UnityEngine;

public class MyIndex : MonoBehaviour
{

    public int myIndex;
}

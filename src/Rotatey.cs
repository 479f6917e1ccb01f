/*
 * Spins this object around y at rotationspeed degrees per second, in the opposite direction.
 */
using System;
using UnityEngine;
[Serializable]
public class Rotatey : MonoBehaviour
{
    public int rotationspeed = 80;


  public virtual void  Update (){
    transform.Rotate(0, -Time.deltaTime * rotationspeed, 0);
  }
}

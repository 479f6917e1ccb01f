/*
 * Spins this object around y at rotationspeed degrees per second. It also sets the materials:
 * Mesas[selectTable] on Mesa and Taco, and Telas[selectColor] on Tela and the first six Bandas.
 * The materials are set again whenever UISettings.selectTable or selectColor changes from the
 * value cached on the previous frame.
 */
using System;
using UnityEngine;

[Serializable]
public class Rotate : MonoBehaviour
{
    public int rotationspeed = 80;
    public Transform Mesa;
    public Transform Taco;
    public Transform Tela;
    public Transform[] Bandas;
    public Material[] Mesas;
    public Material[] Telas;
    /// <summary>
    /// Last applied indices; comparing against them limits material changes to frames where a
    /// selection changed.
    /// </summary>
    private int prevTable;
    private int prevColor;

    public virtual void  Start (){
        prevTable = UISettings.selectTable;
        prevColor = UISettings.selectColor;
        ChangeStyle();
    }

    public virtual void  Update (){
        transform.Rotate(0, Time.deltaTime * rotationspeed, 0);
     if(prevTable!= UISettings.selectTable || prevColor!= UISettings.selectColor)
        {
            ChangeStyle();
        }
        prevTable = UISettings.selectTable;
        prevColor = UISettings.selectColor;
    }

    public virtual void  ChangeStyle (){
        ((MeshRenderer)Mesa.GetComponent(typeof(MeshRenderer))).material = Mesas[UISettings.selectTable];
        ((MeshRenderer)Taco.GetComponent(typeof(MeshRenderer))).material = Mesas[UISettings.selectTable];
        ((MeshRenderer)Tela.GetComponent(typeof(MeshRenderer))).material = Telas[UISettings.selectColor];
          // Bandas must hold at least six entries, and both indices must be within Mesas and
          // Telas, or an IndexOutOfRangeException is thrown.
          for(int i = 0; i < 6; i++)
        {
            ((MeshRenderer)Bandas[i].GetComponent(typeof(MeshRenderer))).material = Telas[UISettings.selectColor];
        }
    }
}

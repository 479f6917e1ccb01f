using Mirror;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;
using System;
using System.Diagnostics;
using Billiards;
using Billiards.Networking;
using Ping = System.Net.NetworkInformation.Ping;
using Debug = UnityEngine.Debug;

/// <summary>
/// More Easily Use Shell Commands
/// </summary>
#pragma warning disable IDE1006 // Naming Styles
[System.Serializable]
public class Shell : MonoBehaviour
{
    /// <summary>
    /// Execute a Shell command, and return a reference to the resulting System.Diagnostics.Process, wherein the user is no longer required to finish if they don't want to... The user can still subscribe to the event: process.Exited if they want to wait for it to complete.
    /// </summary>
    /// <param name="filename">FileName to execute by process.startinfo.filename</param>
    /// <param name="arguments">Arguments to be passed via the StartInfo.Arguments Property</param>
    static public System.Diagnostics.Process shellp (string filename, string arguments)
    {
        var process = new System.Diagnostics.Process () {
                StartInfo ={
                Arguments=arguments,
                CreateNoWindow = true,
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardInput = true,
                RedirectStandardError = true,
                FileName = filename}}; process.Start ();
        #if UNITY_EDITOR
        process.EnableRaisingEvents = true;
        #endif
        return process;
    }
    /// <summary>
    /// Execute a Shell command, and wait for it to return, retrieving the stdout as the result
    /// </summary>
    /// <param name="filename">FileName to execute by process.startinfo.filename</param>
    /// <param name="arguments">Arguments to be passed via the StartInfo.Arguments Property</param>
    static public String shell (string filename, string arguments)
    {
        using var process = Shell.shellp (filename, arguments);
        process.BeginErrorReadLine ();
        String ret = process.StandardOutput.ReadToEnd ();
        process.WaitForExit ();
        return ret;
    }
}
#pragma warning restore IDE1006 // Naming Styles

using System.Collections.Generic;
using System.Net.NetworkInformation;

// This machine's MAC addresses, compared by PlayIntroSound and UINavigation with a licence server's reply.
public static class MacFinder
{
	// Upper-case hex, one entry per non-loopback interface that has an address; never null.
	public static string[] GetMacAddress()
	{
		List<string> macs = new List<string>();
		try
		{
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces())
			{
				if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) {continue;}
				string mac = nic.GetPhysicalAddress().ToString().ToUpper();
				if (mac != "" && !macs.Contains(mac))
				{macs.Add(mac);}
			}
		}
		catch (NetworkInformationException)
		{}
		return macs.ToArray();
	}
}

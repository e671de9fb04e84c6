using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Reflection;


namespace ReaderUtils
{
	public static class ReaderHelper
	{

		/// <summary>
		/// Returns the first IPv4 address of the local host in DNS order. IPv6 addresses are
		/// skipped, and the result is an empty string if there is none.
		/// </summary>
		public static String GetFirstIPaddress()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			foreach (var ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					return ip.ToString();
				}
			}
			return String.Empty;
		}

		/// <summary>
		/// Returns all local IPv4 addresses. The list may be empty.
		/// </summary>
		public static List<String> GetIPaddressList()
		{
			var host = Dns.GetHostEntry(Dns.GetHostName());
			var ipList = new List<String>();
			foreach (var ip in host.AddressList)
			{
				if (ip.AddressFamily == AddressFamily.InterNetwork)
				{
					ipList.Add(ip.ToString());
				}
			}
			return ipList;
		}

		/// <summary>
		/// This will return the GUID of the app.
		/// </summary>
		public static string AppGuid
		{
			get
			{
				// The entry assembly is the running app, not this library, so these values
				// describe the caller.
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(System.Runtime.InteropServices.GuidAttribute), false);
				if (attributes.Length == 0)
				{
					return String.Empty;
				}
				// Upper-cased so the value is consistent wherever it is stored. SourceTracking
				// uses it as app_guid.
				return ((System.Runtime.InteropServices.GuidAttribute)attributes[0]).Value.ToUpper();
			}
		}
		/// <summary>
		/// This will return the version of the app using its version designations (ie x.x.x.x).
		/// </summary>
		public static string AppVersion => Assembly.GetEntryAssembly().GetName().Version.ToString();
		/// <summary>
		/// This will return the app name.
		/// </summary>
		public static string AppName
		{
			get
			{
				//Get the Name property of the AssemblyProductAttribute
				string appName = String.Empty;
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyProductAttribute), false);
				if (attributes.Length != 0)
				{
					appName = ((AssemblyProductAttribute)attributes[0]).Product;
				}
				return appName;
			}
		}
		/// <summary>
		/// This will return the app description.
		/// </summary>
		public static string AppDescription
		{
			get
			{
				//Get the Description property of the AssemblyDescriptionAttribute
				String appDescription = String.Empty;
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyDescriptionAttribute), false);
				if (attributes.Length != 0)
				{
					appDescription = ((AssemblyDescriptionAttribute)attributes[0]).Description;
				}
				return appDescription;
			}
		}
		/// <summary>
		/// This will return the company name defined in the app.
		/// </summary>
		public static string CompanyName
		{
			get
			{
				//Get the Company property of the AssemblyCompanyAttribute
				string appCompany = String.Empty;
				object[] attributes = Assembly.GetEntryAssembly().GetCustomAttributes(typeof(AssemblyCompanyAttribute), false);
				if (attributes.Length != 0)
				{
					appCompany = ((AssemblyCompanyAttribute)attributes[0]).Company;
				}
				return appCompany;
			}
		}
	}
}

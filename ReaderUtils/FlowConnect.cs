using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using ReaderUtils.FlowRemotePreferences;
using System.ServiceModel;
using System.ServiceModel.Channels;

namespace ReaderUtils
{
	/// <summary>
	/// This object will provide some methods for communcating with a server running
	/// the FlowCode App.
	/// </summary>
	public class FlowConnect
	{
		/// <summary>
		/// May hold a bare host name or a full URL. GetPreferences overwrites it with the
		/// scheme-qualified address it settles on.
		/// </summary>
		public String FlowServer { get; set; }
		/// <summary>
		/// This is appended straight after the server with its trailing '/' removed, so it must
		/// start with '/'.
		/// </summary>
		public String FlowEndpoint = "/FlowCode/Preferences/RemotePreferences.svc";
		public Exception GetPreferencesException { get; private set; }

		public System.Exception GetIsHttpsException { get; private set; }

        /// <summary>
        /// The constructor of this object is very basic. It simply stores the value
        /// so that we can use it for all the calls to the FlowRemotePreferences endpoint.
        /// </summary>
        /// <param name="flowServer"></param>
        public FlowConnect(String flowServer)
		{
			this.FlowServer = flowServer;
		}

		/// <summary>
		/// This method will make a call to the FlowRemotePreferences API and attempt to 
		/// retrieve a ICollection object containing a list of key/value pairs.
		/// This method is to be used to retrieve all key/value pairs (in any group) stored by the FlowCode App.
		/// </summary>
		/// <returns></returns>
		public ICollection<FlowPreferenceItem> GetPreferences()
		{
			// Starts empty so that any failure below returns an empty list rather than null.
			ICollection<FlowPreferenceItem> keyList = new List<FlowPreferenceItem>();
			// Reset errors
			GetPreferencesException = null;
			GetIsHttpsException = null;
            try
            {
                // If the server value we have does not specify http or https, then we should
                // make an attempt to find it out
                String address = FlowServer.TrimEnd('/');
                if (!FlowServer.StartsWith("http://") && !FlowServer.StartsWith("https://"))
                {
                    address = $"http://{address}";
                }
                // The https form is probed only when the plain probe returns false. The result is
                // true if either probe ends on an https URI or gets a Location header pointing to
                // https. An address that already starts with https is never downgraded, because
                // Replace leaves it unchanged.
                var isHttps = IsHttps(address) || IsHttps(address.Replace("http://", "https://"));
                if (isHttps)
                {
                    address = address.Replace("http://", "https://");
                }
                // Every call probes again, even after the address has gained a scheme.
                FlowServer = address;
                
                // Create the endpoint
                EndpointAddress endpoint = new EndpointAddress($"{address}{this.FlowEndpoint}");
                if (endpoint != null)
                {
                    // Set all the timeouts for the binding
                    BasicHttpBinding myBinding = new BasicHttpBinding();
                    if (myBinding != null)
                    {
                        myBinding.CloseTimeout = new TimeSpan(0, 0, 30);
                        myBinding.OpenTimeout = new TimeSpan(0, 0, 30);
                        myBinding.ReceiveTimeout = new TimeSpan(0, 0, 30);
                        myBinding.SendTimeout = new TimeSpan(0, 0, 30);
                        // BasicHttpBinding with security mode None rejects https endpoint
                        // addresses, so the mode has to follow the scheme chosen above.
                        myBinding.Security.Mode = BasicHttpSecurityMode.None;
                        if (isHttps)
                        {
                            myBinding.Security.Mode = BasicHttpSecurityMode.Transport;
                        }

                        // Create the RemotePreferences object using the timeout binding and
                        // the FlowCode endpoint
                        using (var flowClient = new RemotePreferencesClient(myBinding, endpoint))
                        {
                            if (flowClient != null)
                            {
                                // GetPreferenceKeys returns a list of RemotePreferenceItem (which has divergent field names).
                                // Convert the returned items into newly constructed FlowPreferenceItems to
                                // provide a consistent object model.
                                keyList = flowClient.GetPreferenceKeys().Select(x => new FlowPreferenceItem(x.KeyGroupName, x.KeyName, x.KeyValue)).ToList();
                                flowClient.Close();
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are recorded rather than thrown. Callers must check
                // GetPreferencesException, because an empty list alone does not show a failure.
                this.GetPreferencesException = ex;
            }
            return keyList;
		}

        /// <summary>
        /// This is a simple method for testing if a url is running over https or http.
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private bool IsHttps(string url)
        {
            var isHttps = false;
            try
            {
                var request = (HttpWebRequest)WebRequest.Create(url);
                // The 3000 ms timeout keeps a dead host from stalling each call. With redirects
                // off, a redirect's Location header can be read instead of followed.
                request.Timeout = 3000;
                request.AllowAutoRedirect = false;
                request.Method = "HEAD";
                using (var response = request.GetResponse())
                {
                    isHttps = (response.ResponseUri.Scheme == Uri.UriSchemeHttps);
                    if (!isHttps && response.Headers["Location"] != null)
                    {
                        isHttps = response.Headers["Location"].StartsWith(Uri.UriSchemeHttps);
                    }
                }
                return isHttps;

            }
            catch (Exception ex)
            {
                // Both probes write here, so only the last failure is kept.
                this.GetIsHttpsException = ex;
                return false;
            }
        }
    }

    /// <summary>
    /// The FlowPreferenceItem is a class that represents a preference item stored
    /// in the FlowCode database. The item contains a group name (example: raven or cloud_pins)
    /// a name (example: username or path) and value (example: flow or \\server\dir).
    /// </summary>
    public class FlowPreferenceItem
    {
        public FlowPreferenceItem()
        {
            Group = string.Empty;
            Name = string.Empty;
            Value = null;
        }
        public FlowPreferenceItem(string group, string name, object value)
        {
            Group = group;
            Name = name;
            Value = value;
        }
        public string Group { get; set; }
        public string Name { get; set; }
        public Object Value { get; set; }
    }
}

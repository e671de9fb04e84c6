/*
 * Looks up addresses through the Google Geocoding web service, either forward from free text or in
 * reverse from a latitude and longitude, and turns each entry of the JSON "results" array into a
 * GeoCode object. Both Search methods build a request URL from the static templates and ApiKey,
 * download the body, and hand each result token to the private constructor, which fills the
 * address parts and coordinates. A WebException during the download yields an empty list rather
 * than an error, while a body that is not valid JSON makes JObject.Parse throw.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace ReaderUtils
{
	public class GeoCode
	{

		/// <summary>
		/// Substituted as the key parameter of both URL templates; it is a public static field, so
		/// setting it changes every later request from either Search method.
		/// </summary>
		public static string ApiKey = "YOUR_GOOGLE_API_KEY";
		public static string GoogleGeoURL = "https://maps.googleapis.com/maps/api/geocode/json?address={0}&key={1}";
		public static string GoogleGeoReverseURL = "https://maps.googleapis.com/maps/api/geocode/json?latlng={0},{1}&key={2}";

		/// <summary>
		/// Blank or whitespace text returns an empty list without any request. The text is escaped
		/// with Uri.EscapeDataString so spaces, commas and ampersands stay inside the address
		/// parameter, e.g. "1 Main St, Springfield" becomes "1%20Main%20St%2C%20Springfield".
		/// </summary>
		public static async Task<List<GeoCode>> Search(string text)
		{
			var results = new List<GeoCode>();
			if (string.IsNullOrWhiteSpace(text))
			{
				return results;
			}

			var json = string.Empty;
			var requestUri = string.Format(GoogleGeoURL,
				Uri.EscapeDataString(text),
				ApiKey
				);

			try
			{
				using (WebClient wc = new WebClient())
				using (Stream data = await wc.OpenReadTaskAsync(requestUri).ConfigureAwait(false))
				using (StreamReader reader = new StreamReader(data))
				{
					json = await reader.ReadToEndAsync().ConfigureAwait(false);
					reader.Close();
				}
			}
			catch (WebException)
			{
				json = "";
			}

			if (!string.IsNullOrEmpty(json))
			{
				var results_array = JObject.Parse(json);
				results = results_array["results"].Children().Select(item => new GeoCode(item)).ToList();
			}
			return results;
		}

		/// <summary>
		/// Synchronous reverse lookup that blocks the caller during the download. The URL is
		/// formatted with the invariant culture so 40.5 and -74.25 become "latlng=40.5,-74.25"; a
		/// culture with a comma decimal separator would otherwise give "40,5,-74,25" and split the
		/// values wrongly.
		/// </summary>
		public static List<GeoCode> Search(double latitude, double longitude)
		{
			var results = new List<GeoCode>();
			var json = string.Empty;

			try
			{
				using (WebClient wc = new WebClient())
				using (var stream = new StreamReader(wc.OpenRead(
					string.Format(CultureInfo.InvariantCulture, GoogleGeoReverseURL, latitude, longitude, ApiKey))))
				{
					json = stream.ReadToEnd();
					stream.Close();
				}
			}
			catch (WebException)
			{
				json = string.Empty;
			}

			if (!string.IsNullOrEmpty(json))
			{
				var results_array = JObject.Parse(json);
				results = results_array["results"].Children().Select(item => new GeoCode(item)).ToList();
			}
			return results;
		}

		/// <summary>
		/// Reads one result object; a null token leaves every string property and Location null and
		/// both coordinates at zero.
		/// </summary>
		private GeoCode(JToken jObj)
		{
			if (jObj != null)
			{
				Address = (string)jObj["formatted_address"];

				var component_array = jObj["address_components"];
				if (component_array != null)
				{
					foreach (var component in component_array.Children())
					{
						var shortName = (string)component["short_name"];
						var longName = (string)component["long_name"];
						var types = component["types"].Children();

						// Each component fills at most one property, and the first matching branch
						// in this order wins, so a component typed both "establishment" and
						// "locality" sets PointOfInterest and not City. A later component of the
						// same type overwrites an earlier one.
						if (types.Contains("point_of_interest") || types.Contains("establishment"))
						{
							PointOfInterest = longName;
						}
						else if (types.Contains("neighborhood"))
						{
							Neighborhood = longName;
						}
						else if (types.Contains("street_number"))
						{
							StreetNumber = longName;
						}
						else if (types.Contains("route"))
						{
							StreetName = longName;
						}
						else if (types.Contains("locality"))
						{
							City = longName;
						}
						else if (types.Contains("administrative_area_level_1"))
						{
							// Only the state and country branches also keep short_name, so these
							// are the two properties that have an abbreviated form.
							State = longName;
							StateShort = shortName;
						}
						else if (types.Contains("administrative_area_level_2"))
						{
							District = longName;
						}
						else if (types.Contains("country"))
						{
							Country = longName;
							CountryShort = shortName;
						}
						else if (types.Contains("postal_code"))
						{
							PostalCode = longName;
						}
					}
				}
				// Latitude, Longitude and Location are set only when both coordinates are present;
				// otherwise Location stays null and the two doubles stay 0.
				var latitude = jObj?["geometry"]?["location"]?["lat"];
				var longitude = jObj?["geometry"]?["location"]?["lng"];
				if (latitude != null && longitude != null)
				{
					Latitude = double.Parse(latitude.ToString());
					Longitude = double.Parse(longitude.ToString());
					Location = new Tuple<double, double>(Latitude, Longitude);
				}
			}
		}
		private string _PointOfInterest;
		public string PointOfInterest
		{
			get { return _PointOfInterest; }
			set { _PointOfInterest = value; }
		}

		private string _Neighborhood;
		public string Neighborhood
		{
			get { return _Neighborhood; }
			set { _Neighborhood = value; }
		}

		private string _Address;
		public string Address
		{
			get { return _Address; }
			set { _Address = value; }
		}

		private string _StreetNumber;
		public string StreetNumber
		{
			get { return _StreetNumber; }
			set { _StreetNumber = value; }
		}

		private string _StreetName;
		public string StreetName
		{
			get { return _StreetName; }
			set { _StreetName = value; }
		}

		private string _City;
		public string City
		{
			get { return _City; }
			set { _City = value; }
		}

		private string _District;
		public string District
		{
			get { return _District; }
			set { _District = value; }
		}

		private string _State;
		public string State
		{
			get { return _State; }
			set { _State = value; }
		}

		private string _StateShort;
		public string StateShort
		{
			get { return _StateShort; }
			set { _StateShort = value; }
		}

		private string _Country;
		public string Country
		{
			get { return _Country; }
			set { _Country = value; }
		}

		private string _CountryShort;
		public string CountryShort
		{
			get { return _CountryShort; }
			set { _CountryShort = value; }
		}

		private string _PostalCode;
		public string PostalCode
		{
			get { return _PostalCode; }
			set { _PostalCode = value; }
		}

		private Tuple<double, double> _Location;
		public Tuple<double, double> Location
		{
			get { return _Location; }
			set { _Location = value; }
		}

		public double Latitude { get; set; }

		public double Longitude { get; set; }

		/// <summary>
		/// Joins the two doubles with a comma, formatting each number with the current culture.
		/// </summary>
		public string LatLong
		{
			get
			{
				return string.Format("{0},{1}", Latitude, Longitude);
			}
		}

	}
}

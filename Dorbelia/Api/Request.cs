/*
 * Defines three fixed sets of choices: machine types, request types and request natures. Each
 * value pairs the text stored in SharePoint with a translated label from AppStrings. Every class
 * has a private constructor and a static All list, so the listed values are the only ones. GetList
 * gives the labels in list order, AsX maps a label back to its value, and GetDisplayName maps
 * stored text to a label. All lookups compare strings ordinally and are case-sensitive.
 */
using Dorbelia.Api;
using Dorbelia.Model;
using Dorbelia.Session;
using Dorbelia.Utils;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DorbeLia.Api
{
	/// <summary>
	/// Has two choices; SPName is the stored text.
	/// </summary>
	public sealed class MachineType
	{
		public string SPName { get; set; }
		public string DisplayName { get; set; }

		/// <summary>
		/// The labels are read once, when the type is first initialised, and are not refreshed
		/// later.
		/// </summary>
		public static List<MachineType> All = new List<MachineType>
		{
			new MachineType("Domestic (Residential)", Dorbelia.Translations.AppStrings.Machine_Domestic) ,
			new MachineType("Others", Dorbelia.Translations.AppStrings.Expert_Others)
		};

		private MachineType(string spName, string displayName)
		{
			SPName = spName;
			DisplayName = displayName;
		}

		/// <summary>
		/// This overloads Equals for a string and does not override object.Equals. It uses an
		/// ordinal comparison, and a null SPName matches only null.
		/// </summary>
		public bool Equals(string spName)
		{
			return string.Equals(SPName, spName);
		}

		public static MachineType AsMachineType(string displayName)
		{
			// First throws InvalidOperationException when no label matches, so only labels from
			// GetList are valid input.
			return All.First(e => e.DisplayName.Equals(displayName));
		}

		public static string[] GetList()
		{
			return All.Select(e => e.DisplayName).ToArray();
		}

		public static string GetDisplayName(string spname)
		{
			// Unknown names, including null, come back unchanged, and so does the name of a known
			// value whose label is null.
			var matched = All.Where(c => c.SPName == spname).FirstOrDefault();
			return matched == null ? spname : matched.DisplayName ?? spname;
		}

        /// <summary>
        /// Returns the stored name of the first entry that differs from spName. With the two
        /// entries, "Domestic (Residential)" gives "Others" and "Others" gives "Domestic
        /// (Residential)". Any other input gives the first entry.
        /// </summary>
        public static string GetAlternateMachineTypeSPName(string spName)
        {
			return All.Where(c => c.SPName != spName).FirstOrDefault().SPName;
		}
	}

	/// <summary>
	/// Has four kinds of service request; Name is the stored text.
	/// </summary>
	public sealed class RequestType
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }

		public static readonly RequestType RequestTypeInstallation = new RequestType("Installation & Commissioning", Dorbelia.Translations.AppStrings.RequestTypeInstallation);
		public static readonly RequestType RequestTypeWarranty = new RequestType("Warranty", Dorbelia.Translations.AppStrings.RequestTypeWarranty);
		public static readonly RequestType RequestTypeOutOfWarranty = new RequestType("Out of Warranty", Dorbelia.Translations.AppStrings.RequestTypeOutOfWarranty);
		public static readonly RequestType RequestTypeAMC = new RequestType("Annual maintenance contract", Dorbelia.Translations.AppStrings.RequestTypeAMC);


		/// <summary>
		/// The order here is the order that GetList returns.
		/// </summary>
		public static List<RequestType> All = new List<RequestType>
		{
			RequestTypeInstallation,
			RequestTypeWarranty,
			RequestTypeOutOfWarranty,
			RequestTypeAMC
		};

		private RequestType(string name, string displayName)
		{
			Name = name;
			DisplayName = displayName;
		}

		public bool Equals(string name)
		{
			return string.Equals(Name, name);
		}

		public static RequestType AsRequestType(string displayName)
		{
			// Throws when the label is not one of the four labels.
			return All.First(e => e.DisplayName.Equals(displayName));
		}

		public static string[] GetList()
		{
			return All.Select(e => e.DisplayName).ToArray();
		}

		public static string GetDisplayName(string spname)
		{
			// An unmatched name is returned as given.
			var matched = All.Where(c => c.Name == spname).FirstOrDefault();
			return matched == null ? spname : matched.DisplayName ?? spname;
		}
	}

	/// <summary>
	/// Has eleven fault categories, with "Not Known" last as the fallback choice.
	/// </summary>
	public sealed class RequestNature
	{
		public string Name { get; set; }
		public string DisplayName { get; set; }

		public static readonly RequestNature RequestNatureAbnormalNoise = new RequestNature("Abnormal Noise", Dorbelia.Translations.AppStrings.RequestNatureAbnormalNoise);
		public static readonly RequestNature RequestNatureMotorProblem = new RequestNature("Motor Problem", Dorbelia.Translations.AppStrings.RequestNatureMotorProblem);
		public static readonly RequestNature RequestNatureSealLeakage = new RequestNature("Seal Leakage", Dorbelia.Translations.AppStrings.RequestNatureSealLeakage);
		public static readonly RequestNature RequestNatureGasketFailure = new RequestNature("Gasket Failure", Dorbelia.Translations.AppStrings.RequestNatureGasketFailure);
		public static readonly RequestNature RequestNatureElectricalProblem = new RequestNature("Electrical / Electronic Problem", Dorbelia.Translations.AppStrings.RequestNatureElectricalProblem);

		public static readonly RequestNature RequestNatureLowDischarge = new RequestNature("Low Discharge", Dorbelia.Translations.AppStrings.RequestNatureLowDischarge);
		public static readonly RequestNature RequestNatureLowPressure = new RequestNature("Low Pressure", Dorbelia.Translations.AppStrings.RequestNatureLowPressure);

		public static readonly RequestNature RequestNatureTransitDamage = new RequestNature("Transit Damage", Dorbelia.Translations.AppStrings.RequestNatureTransitDamage);
		public static readonly RequestNature RequestNatureWrongSupply = new RequestNature("Wrong Supply", Dorbelia.Translations.AppStrings.RequestNatureWrongSupply);
		public static readonly RequestNature RequestNatureShortSupply = new RequestNature("Short Supply", Dorbelia.Translations.AppStrings.RequestNatureShortSupply);

		public static readonly RequestNature RequestNatureNotKnown = new RequestNature("Not Known", Dorbelia.Translations.AppStrings.RequestNatureNotKnown);

		/// <summary>
		/// Blank lines group related faults; GetList keeps this order.
		/// </summary>
		public static List<RequestNature> All = new List<RequestNature>
		{
			RequestNatureAbnormalNoise,
			RequestNatureMotorProblem,
			RequestNatureSealLeakage,
			RequestNatureGasketFailure,
			RequestNatureElectricalProblem,

			RequestNatureLowDischarge,
			RequestNatureLowPressure,

			RequestNatureTransitDamage,
			RequestNatureWrongSupply,
			RequestNatureShortSupply,

			RequestNatureNotKnown
		};

		private RequestNature(string name, string displayName)
		{
			Name = name;
			DisplayName = displayName;
		}

		public bool Equals(string name)
		{
			return string.Equals(Name, name);
		}

		public static RequestNature AsRequestNature(string displayName)
		{
			// Throws InvalidOperationException for any label not in All.
			return All.First(e => e.DisplayName.Equals(displayName));
		}

		public static string[] GetList()
		{
			return All.Select(e => e.DisplayName).ToArray();
		}

		public static string GetDisplayName(string spname)
		{
			// Falls back to the stored name when nothing matches or the label is null.
			var matched = All.Where(c => c.Name == spname).FirstOrDefault();
			return matched == null ? spname : matched.DisplayName ?? spname;
		}
	}
}

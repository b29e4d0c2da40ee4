/*
 * Defines a fixed set of three identification kinds, each pairing an internal name with a
 * translated display label, and converts between the two through the shared All list.
 */
using System;
using System.Linq;
using Dorbelia.Translations;
using System.Collections.Generic;

namespace Dorbelia.Api
{
    public sealed class IdentificationType
    {
        public static readonly IdentificationType IdentificationTypeSerialNo = new IdentificationType("Serial No", AppStrings.IdentificationTypeSerialNo);
        public static readonly IdentificationType IdentificationTypeWarrantyCardNo = new IdentificationType("Warranty Card No", AppStrings.IdentificationTypeWarrantyCardNo);
        public static readonly IdentificationType IdentificationTypePartNo = new IdentificationType("Part No", AppStrings.IdentificationTypePartNo);

        /// <summary>
        /// Part number comes first, so GetList and the lookups follow this order rather than
        /// declaration order.
        /// </summary>
        public static List<IdentificationType> All = new List<IdentificationType>()
        {
            IdentificationTypePartNo,
                IdentificationTypeSerialNo,
                IdentificationTypeWarrantyCardNo
        };

        public string Name { get; set; }

        public string DisplayName { get; set; }

        IdentificationType(string name, string displayName)
        {
            this.Name = name;
            this.DisplayName = displayName;
        }

        /// <summary>
        /// Matches the internal Name only, ordinal and case-sensitive; this is an overload, not an
        /// override of object.Equals.
        /// </summary>
        public bool Equals(string name)
        {
            return string.Equals(this.Name, name);
        }

        /// <summary>
        /// First throws InvalidOperationException when no label matches exactly, so callers must
        /// pass a value from GetList.
        /// </summary>
        public static IdentificationType AsRequestType(string displayName)
        {

            return All.First(e =>
                e.DisplayName.Equals(displayName)
            );
        }

        public static string[] GetList()
        {
            return All.Select(e => e.DisplayName).ToArray();
        }

        /// <summary>
        /// Falls back to the input, so an unknown name such as "Foo" returns "Foo".
        /// </summary>
        public static string GetDisplayName(string spname)
        {
            IdentificationType checktypes = All.Where(c => c.Name == spname).FirstOrDefault();
            if(checktypes!=null)
                return checktypes.DisplayName ?? spname;
            else
                return spname;
        }
    }
}

/*
 * Holds one Service Engineer list item as read by EngineerAPI and GenericListAPI and sent back by
 * UpdateProfile; names such as First_Name and DistributorIDId match the list's fields so JSON maps
 * onto them.
 */
using System;

namespace DorbeLia.Api
{
    public class ServiceEngineer
    {
        #region Fields

        /// <summary>
        /// Kept as a string; UpdateProfile parses it with int.Parse before reading the item back.
        /// </summary>
        public String Id { get; set; }
        public String First_Name { get; set; }
        public String LastName { get; set; }
        public String MobileNumber { get; set; }
        public bool? Is_Active { get; set; }
        public bool? IsAvailable { get; set; }
        public int? DistributorIDId { get; set; }
        public String Password { get; set; }
        public String AddressLine1 { get; set; }
        public String AddressLine2 { get; set; }
        public String City { get; set; }
        public String State { get; set; }
        public String Pincode { get; set; }
        public String Email { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public String ProfilePicture { get; set; }

        #endregion


        /// <summary>
        /// Simple getter for the full name of the engineer
        /// </summary>
        public String DisplayName { get { return this.First_Name + " " + this.LastName; } }
        /// <summary>
        /// DisplayName above turns a null part into empty text, so a null LastName leaves a
        /// trailing space.
        /// </summary>
        public String CountryName { get; set; }

    }
}

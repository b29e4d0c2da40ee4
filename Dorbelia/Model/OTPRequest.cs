namespace Dorbelia.Model
{
    /// <summary>
    /// SharePoint "Password Reset Request" list item: one OTP sent to a user of the given role.
    /// </summary>
    public class OTPRequest
    {
        public int Id { get; set; }
        public int UserID { get; set; }
        public string OTP { get; set; }
        public string MobileNumber { get; set; }
        public string Email { get; set; }
        public string CountryName { get; set; }
        public string Login_Roles { get; set; }
    }
}

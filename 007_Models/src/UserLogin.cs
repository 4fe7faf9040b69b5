/*
 * Login input by mobile number, password and mobile key, plus an OTP flag.
 */
namespace Models
{
    public class UserLogin
    {
        /// <summary>
        /// The string fields default to empty rather than null.
        /// </summary>
        public string Mobileno { get; set; } = "";
        public string Password { get; set; } = "";
        public string MobileKey { get; set; } = "";
        public bool OtpStatus { get; set; }
    }

}

/*
 * Mutable holder for one verification request's selections, registration number, date and HTML
 * source; it has no logic, so each field stays null or default until set.
 */
using System;
using CarInfo.Models;

namespace CarInfo.Utils
{
    public class VerificationInput
    {
        public VerificationMode verificationMode { get; set; }

        public Hub hub { get; set; }

        public Wheeler wheeler { get; set; }

        public District district { get; set; }

        public RegistrationMode registrationMode { get; set; }

        public string htmlSource { get; set; }

        public DateTime selectedDate { get; set; }

        public string regNumber { get; set; }
    }
}

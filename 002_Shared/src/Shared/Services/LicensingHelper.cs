/*
 * Gives the current user's domain name, or the fixed marker ERR:DOMAIN if reading it throws.
 */
using System;

namespace GalneRo.Services
{
    public static class LicensingHelper
    {
        public static string Domain
        {
            get
            {
                try
                {
                    return Environment.UserDomainName;
                }
                catch (Exception)
                {
                    return "ERR:DOMAIN";
                }
            }
        }
    }
}

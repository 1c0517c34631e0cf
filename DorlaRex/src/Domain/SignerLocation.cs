/*
 * Groups three location strings for a signer: country, locality and postal address. [Serializable]
 * allows it to be serialized, and setters allow changes after construction.
 */
using System;

namespace DorlaRex.Domain
{
 [Serializable]
    public class SignerLocation
    {

        private String countryName;

        private String localityName;

        private String postalAddress;

        /// <summary>
        /// Setting the fields to null here matches their defaults, so a location built this way
        /// reports every part as absent.
        /// </summary>
        public SignerLocation()
        {
            countryName = null;
            localityName = null;
            postalAddress = null;
        }

        /// <summary>
        /// Stores the three values as given, nulls included, without any checks.
        /// </summary>
        public SignerLocation(String countryName, String localityName, String postalAddress)
        {
            this.countryName = countryName;
            this.localityName = localityName;
            this.postalAddress = postalAddress;
        }

        public String getCountryName()
        {
            return countryName;
        }

        public void setCountryName(String countryName)
        {
            this.countryName = countryName;
        }

        public String getLocalityName()
        {
            return localityName;
        }

        public void setLocalityName(String localityName)
        {
            this.localityName = localityName;
        }

        public String getPostalAddress()
        {
            return postalAddress;
        }

        public void setPostalAddress(String postalAddress)
        {
            this.postalAddress = postalAddress;
        }
    
    }
}

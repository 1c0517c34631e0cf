/*
 * Holds three strings describing another piece of content: its type, its identifier and its
 * signature value. They are set once through the constructor and read through getters; with no
 * setters the object cannot change after construction, and [Serializable] allows it to be
 * serialized.
 */
using System;
namespace DorlaRex.Domain
{
    [Serializable]
    public class ContentReference
    {

        private String otherContentType;

        private String otherContentIdentifier;

        private String otherSignatureValue;

        public ContentReference(String otherContentType, String otherContentIdentifier, String otherSignatureValue)
        {
            this.otherContentType = otherContentType;
            this.otherContentIdentifier = otherContentIdentifier;
            this.otherSignatureValue = otherSignatureValue;
        }

        public String getOtherContentType()
        {
            return otherContentType;
        }


        public String getOtherContentIdentifier()
        {
            return otherContentIdentifier;
        }


        public String getOtherSignatureValue()
        {
            return otherSignatureValue;
        }

       
    }
}

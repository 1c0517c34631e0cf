/*
 * Base for each required-software check: Verify looks RegexPattern up in a registry model and, on
 * success, copies publisher and version and sets IsValid; subclasses supply the texts.
 */
using System;
using RalsaNex.Tester.Models.Interfaces;

namespace RalsaNex.Tester.Entities
{
    public class SistemYazilimTestSoftware : Software
    {
        public bool IsValid
        {
            get;
            set;
        }

        public string RegexPattern
        {
            get;
            set;
        }

        public virtual string Message
        {
            get;
        }

        public virtual string Detail
        {
            get;
        }

        public virtual void Verify(IRegistryModel registryModel)
        {
            // With an empty Softwares list FindSoftware is never called and IsValid stays as it
            // was.
            foreach (Software software in registryModel.Softwares)
            {
                try
                {
                    // A throw, including from a null result, is swallowed and leaves IsValid
                    // unchanged.
                    Software foundSoftware = registryModel.FindSoftware(RegexPattern);

                    Publisher = foundSoftware.Publisher;
                    Version = foundSoftware.Version;
                    IsValid = true;
                }
                catch (Exception)
                {
                }
            }
        }

        public virtual URL URL
        {
            get;
            set;
        } = new URL();
    }
}

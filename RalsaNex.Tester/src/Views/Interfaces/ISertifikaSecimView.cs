/*
 * View contract for certificate selection: DTOs arrive through a write-only list, and the choice
 * is read and set as a Certificate.
 */
using System.Collections.Generic;
using RalsaNex.Tester.Models.DTO;
using DorlaRex.Pkcs11;

namespace RalsaNex.Tester.Views.Interfaces
{
    public interface ISertifikaSecimView : IBaseUserControl
    {
        List<CertificateDTO> Certificates
        {
            set;
        }
        
        Certificate SelectedCertificate
        {
            get;
            set;
        }
    }
}

using System;
using System.Collections;
using System.Security.Cryptography.X509Certificates;
using Net.Sf.Pkcs11;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;

namespace DorlaRex.Pkcs11
{
    /// <summary>
    /// Keeps loaded PKCS#11 modules, keyed and ordered by path, and one logged-in session with its
    /// private key per certificate.
    /// </summary>
    public class Pkcs11Shell
    {
        protected Hashtable modules = new Hashtable();
        protected ArrayList moduleNames = new ArrayList();
        protected Hashtable privateKeyInfos = new Hashtable();


        /// <exception cref="DorlaRex.DorlaRexException">thrown when module path is invalid or cannot load module</exception>
		public void addModule(string modulePath)
        {
            // A module path already loaded is ignored, so calling addModule twice for one path is
            // harmless.
            if (modules[modulePath] == null)
            {
                try
                {
                    Module module = Module.GetInstance(modulePath);
                    modules.Add(modulePath, module);
                    moduleNames.Add(modulePath);
                }
                catch (TokenException e)
                {
                    // Module initialisation failures get pkcs11-00; any other failure, such as a
                    // missing library file, gets pkcs11-01.
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_MODULE_NOT_INITED, "Kart sürücüsü başlatılamadı", e);
                }
                catch (Exception e)
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_MODULE_FILE_NOT_FOUND, "Kart sürüsücü dosyası bulunamadı:" + modulePath, e);
                }
            }
        }

        /// <summary>
        /// Returns all X509 Public Key certificates in the active tokens (smartcards).It returns as object[].
        /// (object is the instance of the type <see cref="DorlaRex.Pkcs11.Certificate"/> )
        /// </summary>
        /// <returns>e array of certificates object[]</returns>
        public object[] getCertificatesAsArray()
        {
            return getCertificates().ToArray();
        }
        
		/// <summary>
		/// Returns all X509 Public Key certificates in the active tokens (smartcards).The type of the ArrayList
		///  items is <see cref="DorlaRex.Pkcs11.Certificate"/> 
		/// </summary>
		/// <returns>an ArrayList containing the X509 Certificates <see cref="DorlaRex.Pkcs11.Certificate"/> </returns>
		public ArrayList getCertificates()
        {
            ArrayList certificates = new ArrayList();

            foreach (string module in moduleNames)
            {
                Module m = (Module)modules[module];

                // List all slots 
                // (such as smart cards slots etc.)
                Slot[] slots = m.GetSlotList(true);
                for (int slotId = 0; slotId < slots.Length; slotId++)
                {
                    Slot slot = slots[slotId];

                    Token token = null;
                    try
                    {
                        token = slot.Token;

						// reading the token info makes the card and card reader
						// get fully initialized before use
						TokenInfo tokenInfo = token.TokenInfo;
                    }
                    catch (TokenException e)
                    {
                       log(e);
                       // A slot whose token cannot be read is skipped, so one faulty reader does
                       // not stop listing the rest.
                       continue;
                    }

                    Session session = null;
                    try
                    {
                        session = token.OpenSession(true);
                    }
                    catch (TokenException e)
                    {
                        // no present card or other error (just skip)
                        log(e);
                        continue;
                    }

	                P11Object [] objects = null;
					try
					{
						// Find all certificate objects 
						session.FindObjectsInit(new P11Attribute[] {new ObjectClassAttribute(CKO.CERTIFICATE)});
						// At most 1000 certificate objects are read per token.
						objects = session.FindObjects(1000);
						session.FindObjectsFinal();

					}
					catch (TokenException e)
					{
						log(e);
						continue;
					}
					finally
					{
						if(session != null)
						{
							// The session is only used for the search and is disposed in every
							// case before certificates are built from the found objects.
							session.Dispose();
						}
					}
					// loop throw found object and select X509 certificates
					if(objects != null)
					{
						foreach (P11Object o in objects) 
						{
							if (o is X509PublicKeyCertificate) 
							{
								X509PublicKeyCertificate pubCert = (X509PublicKeyCertificate)o;
								// create X509Certificate instance
				
								X509Certificate x509Certificate = new X509Certificate(pubCert.Value.Value);
				
								// create pkcs11 certificate instance
								Certificate certificate = new Certificate(x509Certificate, pubCert.Id.Value, module, slotId);
								certificates.Add(certificate);
							}
						}
					}

                }
            }

            return certificates;
        }

        /// <summary>
        /// <para>
        /// Selected certificate must one of the certificate from getCertificates method.This method is used both
        /// user and admin logins,approved is true in admin logins and, it provides to avoid waiting for user to acknowledge
        /// the login.
        /// </para>
        /// <para>
        /// isCachedKeys indicates wether to keep private keys information in memory.If it has been already in the memory and isCachedKeys = true,
        /// this method will not do anything, that is private key will not be loaded again
        /// </para>
        /// </summary>
        /// <param name="certificate">selected certificate to login</param>
        /// <param name="pin">pin of the card</param>
        /// <param name="isApproved">if true it prevents to wait for user acknowledge.</param>
        /// <param name="cacheKeys">keep key information in cache after the login </param>
        /// <exception cref="T:DorlaRex.DorlaRexException">thrown when cannot login to token</exception>	
        public void login(Certificate certificate, string pin,bool isApproved,bool cacheKeys)
        {
            // First check for certificate		
            if (certificate == null)
            {
                throw new DorlaRexException(DorlaRexException.EC_PKCS11_CERT_NOT_FOUND, "Seçilen sertifika kart okuyucularda takılı kartlarda bulunamadı", null);

            }
		
            // check for keys already exists
            PrivateKeyInfo privateKeyInfo = (PrivateKeyInfo) privateKeyInfos[certificate.X509Certificate];
			// Keys are cached per X509Certificate instance; with cacheKeys true an existing entry
			// makes the call return without touching the card.
			if(privateKeyInfo != null)
            {
                if(cacheKeys)
                {
					//that is do not load again
                    return;

                }
            }
		
            Session session = null;
            try 
            {
                Module module = (Module) modules[certificate.Module];
                Slot[] slots = module.GetSlotList(true);

                // The slot list may have shrunk since getCertificates ran, so the index is checked
                // against the current list.
                if (certificate.SlotIndex < 0 || certificate.SlotIndex >= slots.Length) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_SLOT_INDEX_INVALID, "Verilen slot index'i hatalı.", null);
                }

                Slot slot = slots[certificate.SlotIndex];
                if (slot == null) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_CERT_NOT_FOUND, "Seçilen sertifika kart okuyucularda takılı kartlarda bulunamadı", null);
                }

                Token token = slot.Token;
                if (token == null) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_CERT_NOT_FOUND, "Seçilen sertifika kart okuyucularda takılı kartlarda bulunamadı", null);
                }

                session = token.OpenSession(true);

            }
            catch (TokenException e) 
            {
                throw new DorlaRexException(DorlaRexException.EC_PKCS11_SESSION_NOT_OPENED, "Seçili sertifika sistemde takılı kartlarda bulundu ama oturum açılamadı", e);
            }

            // A failure from here on closes the session opened above before it is thrown.
            try
            {
                // Check PIN if needed
                TokenInfo tokenInfo = null;
                try 
                {
                    tokenInfo = session.Token.TokenInfo;
                    // Skipped when approved; otherwise the login is refused while any PIN is on its
                    // last try or locked, so the call itself never uses up the final attempt.
                    if (!isApproved) 
                    {
                        if (tokenInfo.UserPinFinalTry) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_USER_PIN_FINAL_TRY, "Kullanıcı kart pini bloke olmadan önce sadece bir deneme hakkı bulunmaktadır", null);
                        }
                        if (tokenInfo.UserPinLocked) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_USER_PIN_BLOCKED, "Kartın kullanıcı pini bloke olmuş", null);
                        }
                        if (tokenInfo.SoPinFinalTry) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_SO_PIN_FINAL_TRY, "Kart yöneticisi pini bloke olmadan önce sadece bir deneme hakkı bulunmaktadır", null);
                        }
                        if (tokenInfo.SoPinLocked) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_SO_PIN_BLOCKED, "Kartın yönetici pini bloke olmuş", null);
                        }
                    }
                } 
                catch (TokenException e) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_UNKNOWN_ERROR, "Cannot get token info.", e);
                }

                // try to logout forcefully because of the some cards like
                // smart flash cannot perform operations more than 50 times 
                // without forcefull logout.
                if (!cacheKeys) 
                {
                    try 
                    {
                        session.Logout();
                    } 
                    catch (TokenException e) 
                    {
                        if (!(e.ErrorCode).Equals(CKR.USER_NOT_LOGGED_IN)) 
                        {
                            if ((e.ErrorCode).Equals(CKR.DEVICE_REMOVED)) 
                            {
                                throw new DorlaRexException(DorlaRexException.EC_PKCS11_CARD_REMOVED, "Smart Card removed", e);
                            }
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_UNKNOWN_ERROR, "Unknown error during login", e);
                        }
                    }
                }
            

                // Login
                try 
                {
                    // With a protected authentication path the PIN is entered on the reader, so no PIN
                    // is passed; otherwise a null PIN is sent as empty.
                    if (tokenInfo != null && tokenInfo.ProtectedAuthenticationPath) 
                    {
                        session.Login(UserType.USER, null);
                    } 
                    else 
                    {
                        if (pin == null) 
                        {
                            pin = "";
                        }

                        session.Login(UserType.USER, pin);
                    }
                } 
                catch (Exception e) 
                {

                    if (e is TokenException) 
                    {
                        TokenException te = (TokenException) e;
                        if ((te.ErrorCode).Equals(CKR.PIN_LOCKED)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_BLOCKED, "PIN is blocked", e);
                        } 
                        if ((te.ErrorCode).Equals(CKR.PIN_EXPIRED)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_EXPIRED, "PIN is expired", e);
                        } 
                        if ((te.ErrorCode).Equals(CKR.PIN_LEN_RANGE)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_LENGTH_INVALID, "PIN length is invalid", e);
                        } 
                        if ((te.ErrorCode).Equals(CKR.PIN_INVALID)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_INVALID, "PIN is invalid", e);
                        } 
                        if ((te.ErrorCode).Equals(CKR.PIN_INCORRECT)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_INCORRECT, "PIN is incorrect", e);
                        } 

                        // Ignore
                        if ((te.ErrorCode).Equals(CKR.USER_ALREADY_LOGGED_IN)) 
                        {
                            // ignore
                        } 
                        else if ((te.ErrorCode).Equals(CKR.USER_ANOTHER_ALREADY_LOGGED_IN)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_USER_ANOTHER_ALREADY_LOGGED_IN, "Another user is logged in to the card", e);
                        } 
                        else if ((te.ErrorCode).Equals(CKR.USER_PIN_NOT_INITIALIZED)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_USER_PIN_NOT_INITIALIZED, "User PIN is not initialized", e);
                        } 
                        else if ((te.ErrorCode).Equals(CKR.DEVICE_REMOVED)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_CARD_REMOVED, "Smart card is removed", e);
                        } 
                        else if ((te.ErrorCode).Equals(CKR.FUNCTION_CANCELED)) 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_OPERATION_CANCELLED, "Operation is cancelled.", e);
                        }
                        else 
                        {
                            throw new DorlaRexException(DorlaRexException.EC_PKCS11_UNKNOWN_ERROR, "Unknown pkcs11 error during login", e);
                        }

                    } 
                    else 
                    {
                        throw new DorlaRexException(DorlaRexException.EC_PKCS11_UNKNOWN_ERROR, "Unknown error during login", e);
                    }
                }
                // Find private key
                PrivateKey privateKey = findPrivateKey(session,certificate.ID);

                // Save sessions for later signing
		
                // An earlier entry of this certificate, as left by a login with cacheKeys false, is
                // replaced, and its session closed.
                if (privateKeyInfo != null)
                {
                    privateKeyInfo.PrivateKeySession.Dispose();
                }
                privateKeyInfo = new PrivateKeyInfo();
                privateKeyInfo.PrivateKeySession =  session; 
                privateKeyInfo.PrivateKey  = privateKey;
                privateKeyInfos[certificate.X509Certificate] = privateKeyInfo;
            }
            catch (Exception)
            {
                session.Dispose();
                throw;
            }
		
        }
	
        /// <summary>
        /// login must have succeeded for this same certificate instance first, since the key lookup
        /// uses the X509Certificate as the table key.
        /// </summary>
        public byte[] sign(Certificate certificate, byte[] dataToSign)
        {
            // getPrivateKeySession
            PrivateKeyInfo privateKeyInfo = (PrivateKeyInfo) privateKeyInfos[certificate.X509Certificate];
            
            // checkForInfo
            if (privateKeyInfo == null)
            {
                throw new DorlaRexException(DorlaRexException.EC_PKCS11_NOT_LOGGED_IN, "Hatalı API kullanımı, öncelikle karta oturum açılmadır, lütfen sistem yöneticisine durumu bildiriniz", null);
            }
              // Perform PKCS#11 signing
              
            try 
            {
                // CKM.RSA_PKCS applies only PKCS#1 v1.5 padding, so dataToSign must already be
                // whatever the caller wants signed, such as an encoded digest.
                privateKeyInfo.PrivateKeySession.SignInit(new Mechanism(CKM.RSA_PKCS), privateKeyInfo.PrivateKey);
                return privateKeyInfo.PrivateKeySession.Sign(dataToSign);
            } 
            catch (TokenException e) 
            {
                
                if ((e.ErrorCode).Equals(CKR.PIN_INCORRECT)) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_INCORRECT, "Pin kodu hatalı", e);
                } 
                else if ((e.ErrorCode).Equals(CKR.DEVICE_ERROR)) 
                {
                    // USB token removed
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_DEVICE_ERROR, "Kart okuma hatası", e);
                } 
                else if ((e.ErrorCode).Equals(CKR.TOKEN_NOT_RECOGNIZED)) 
                {
                    // Token not recognized
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_TOKEN_NOT_RECOGNIZED, "Kart tanınamadı", e);
                } 
                else if ((e.ErrorCode).Equals(CKR.PIN_LOCKED)) 
                {
                    // Pin for key is locked
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_PIN_BLOCKED, "Pin bloke oldu", e);
                }
                else if ((e.ErrorCode).Equals(CKR.CANCEL))
                {
                    // user cancelled
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_CANCEL, "İşlem kullanıcı tarafından iptal edildi", e);
                } 
                else if ((e.ErrorCode).Equals(CKR.FUNCTION_FAILED))
                {
                    // Function failed during signature OCF cards
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_FUNCTION_FAILED,  "İşlem başarısız: ", e);
                } 
                else if ((e.ErrorCode).Equals(CKR.DEVICE_REMOVED))
                {
                    // Smart card is removed
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_CARD_REMOVED, "Kart çıkartılmış", e);
                }

                throw new DorlaRexException(DorlaRexException.EC_PKCS11_UNKNOWN_ERROR, "Bilinmeyen hata, lütfen durumu sistem yöneticisine bildiriniz", e);

            }

        }

		/// <summary>
		/// Logs out and disposes every cached session before disposing the modules, since sessions
		/// belong to modules; errors are only logged so cleanup goes on.
		/// </summary>
		public void deinitialize()
		{
			// Close all sessions
			foreach(PrivateKeyInfo privateKeyInfo in privateKeyInfos.Values)
			{
				try
				{
					privateKeyInfo.PrivateKeySession.Logout();
					privateKeyInfo.PrivateKeySession.Dispose();
				}
				catch (TokenException e)
				{
					log(e);
				}
			}

			// Kill all modules
			foreach(string moduleName in modules.Keys)
			{
				Module module = (Module)modules[moduleName];
				try
				{
					module.Dispose();
				}
				catch (TokenException e)
				{
					log(e);
				}
			}
			modules.Clear();
			moduleNames.Clear();

			privateKeyInfos.Clear();

		}

        /// <summary>
        /// Finds the private key that compares to certificate
        /// </summary>
        /// <param name="session">session to token</param>
        /// <param name="certificateId">id of the selected certificate</param>
        /// <returns></returns>
        /// <exception cref="T:DorlaRex.DorlaRexException">thrown when something goes wrong</exception>	
		private PrivateKey findPrivateKey(Session session,byte[] certificateId)
        {
            try 
            {
                // Only RSA private keys are searched, at most 1000 of them.
                session.FindObjectsInit(new P11Attribute[]{ new ObjectClassAttribute(CKO.PRIVATE_KEY), new KeyTypeAttribute(CKK.RSA)});
                P11Object[] privateKeys = session.FindObjects(1000);
                session.FindObjectsFinal();

                for (int i = 0; i < privateKeys.Length; i++) 
                {

                    RSAPrivateKey privateKey = (RSAPrivateKey) privateKeys[i];

                    
                    // A key matches only when its CKA_ID has the same length and the same bytes as
                    // the certificate's id.
                    if (privateKey.Id.Value != null && privateKey.Id.Value.Length == certificateId.Length) 
                    {
                        bool match = true;

                        for (int j = 0; j < certificateId.Length; j++) 
                        {
                            if (privateKey.Id.Value[j] != certificateId[j]) 
                            {
                                match = false;
                            }
                        }

                        if (match == true) 
                        {
                            return privateKey;
                        }
                    }
                }
            } 
            catch (TokenException tokenException) 
            {
                if ((tokenException.ErrorCode).Equals(CKR.DEVICE_REMOVED)) 
                {
                    throw new DorlaRexException(DorlaRexException.EC_PKCS11_CARD_REMOVED, "Smart Card is removed", tokenException);
                }
                throw new DorlaRexException(DorlaRexException.EC_PKCS11_PRIVKEY_SEARCH_ERROR, "Kartta gizli anahtar aranırken hata oluştu, işleme devam edilemiyor", tokenException);
            }

            // Reached when no key ID matches, which differs from a token error during the search.
            throw new DorlaRexException(DorlaRexException.EC_PKCS11_PRIVKEY_NOT_FOUND, "Bu sertifikaya karşılık gelen gizli anahtar bulunamadı", null);

        }

		private void log(Exception ex)
		{
			Console.WriteLine(ex.Message+ " - " + ex.StackTrace);
		}
    }

	/// <summary>
	/// This class is a dto and hold certificate instance and also some other information to smartcard smartcard (or token) certificate  is located
	/// </summary>
	public class Certificate 
	{

		private X509Certificate	x509Certificate;

		private byte[]			id;

		private string				module;

		private int				slotIndex;

		/// <summary>
		/// X509 Certificate .net framework type 
		/// </summary>
		public X509Certificate X509Certificate
		{
			get
			{
				return this.x509Certificate;
			}
		}

		internal int SlotIndex
		{
			get
			{
				return slotIndex;
			}
		}

		internal string Module
		{
			get
			{
				return module;
			}
		}

		internal byte[] ID
		{
			get
			{
				return id;
			}
		}

		/// <summary>
		/// Creates and instance of the class
		/// </summary>
		/// <param name="x509Certificate"><see cref="T:System.Security.Cryptography.X509Certificates.X509Certificate"/></param>
		/// <param name="id">id of the certificate on the token</param>
		/// <param name="module">module path of the token</param>
		/// <param name="slotIndex">index of the slot holding the token</param>
		public Certificate(X509Certificate x509Certificate, byte[] id, String module, int slotIndex)
		{
			this.x509Certificate = x509Certificate;
			this.id = id;
			this.module = module;
			this.slotIndex = slotIndex;
		}

	}

	/// <summary>
	/// Holds basic private key session certificate matching to session and id of the certificate.otherwise it cannot
	/// be used to sign content.
	/// </summary>
    class PrivateKeyInfo
    {

        Session privateKeySession;
        PrivateKey privateKey;
        

        /// <summary>
        /// private key session
        /// </summary>
        public Session PrivateKeySession
        {
            get
            {
                return this.privateKeySession;
            }
            set
            {
                 this.privateKeySession=value;
            }
        }

        /// <summary>
        /// private key instance compatible to private key session
        /// </summary>
        public PrivateKey PrivateKey
        {
            get
            {
                return this.privateKey;
            }
            set
            {
                this.privateKey=value;
            }
        }

    }
}

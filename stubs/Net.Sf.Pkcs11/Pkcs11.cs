// Stand-in for the Net.Sf.Pkcs11 wrapper that Pkcs11Shell is written against (no registry serves it):
// only the members Pkcs11Shell calls, each handing its work on to Pkcs11Interop.
using System;
using System.Collections.Generic;
using Net.Pkcs11Interop.Common;
using Net.Pkcs11Interop.HighLevelAPI;
using Net.Sf.Pkcs11.Objects;
using Net.Sf.Pkcs11.Wrapper;

namespace Net.Sf.Pkcs11
{
    using CKM = Net.Sf.Pkcs11.Wrapper.CKM;
    using CKR = Net.Sf.Pkcs11.Wrapper.CKR;

    /// <summary>A PKCS#11 error, with the return value of the failed call.</summary>
    public class TokenException : Exception
    {
        public TokenException(Pkcs11Exception e) : base(e.Message, e)
        {
            ErrorCode = (CKR)(ulong)e.RV;
        }

        public CKR ErrorCode { get; private set; }

        internal static T Run<T>(Func<T> call)
        {
            try
            {
                return call();
            }
            catch (Pkcs11Exception e)
            {
                throw new TokenException(e);
            }
        }

        internal static void Run(Action call)
        {
            Run(() => { call(); return 0; });
        }
    }

    public enum UserType : ulong
    {
        USER = CKU.CKU_USER
    }

    /// <summary>A loaded and initialised PKCS#11 library.</summary>
    public class Module : IDisposable
    {
        internal static readonly Pkcs11InteropFactories Factories = new Pkcs11InteropFactories();
        private readonly IPkcs11Library library;

        private Module(IPkcs11Library library)
        {
            this.library = library;
        }

        /// <summary>
        /// Loads and initialises the library. A library that fails to initialise gives
        /// TokenException; a library file that cannot be loaded gives the loader's exception.
        /// </summary>
        public static Module GetInstance(string path)
        {
            return new Module(TokenException.Run(() =>
                Factories.Pkcs11LibraryFactory.LoadPkcs11Library(Factories, path, AppType.MultiThreaded)));
        }

        public Slot[] GetSlotList(bool tokenPresent)
        {
            List<ISlot> slots = TokenException.Run(() =>
                library.GetSlotList(tokenPresent ? SlotsType.WithTokenPresent : SlotsType.WithOrWithoutTokenPresent));
            return slots.ConvertAll(s => new Slot(s)).ToArray();
        }

        public void Dispose()
        {
            TokenException.Run(() => library.Dispose());
        }
    }

    public class Slot
    {
        private readonly ISlot slot;

        internal Slot(ISlot slot)
        {
            this.slot = slot;
        }

        public Token Token
        {
            get { return new Token(slot); }
        }
    }

    public class Token
    {
        private readonly ISlot slot;

        internal Token(ISlot slot)
        {
            this.slot = slot;
        }

        public TokenInfo TokenInfo
        {
            get { return new TokenInfo(TokenException.Run(() => slot.GetTokenInfo()).TokenFlags); }
        }

        public Session OpenSession(bool readOnly)
        {
            return new Session(this, TokenException.Run(() =>
                slot.OpenSession(readOnly ? SessionType.ReadOnly : SessionType.ReadWrite)));
        }
    }

    public class TokenInfo
    {
        private readonly ITokenFlags flags;

        internal TokenInfo(ITokenFlags flags)
        {
            this.flags = flags;
        }

        public bool UserPinFinalTry { get { return flags.UserPinFinalTry; } }
        public bool UserPinLocked { get { return flags.UserPinLocked; } }
        public bool SoPinFinalTry { get { return flags.SoPinFinalTry; } }
        public bool SoPinLocked { get { return flags.SoPinLocked; } }
        public bool ProtectedAuthenticationPath { get { return flags.ProtectedAuthenticationPath; } }
    }

    public class Mechanism
    {
        public Mechanism(CKM type)
        {
            Type = type;
        }

        public CKM Type { get; private set; }
    }

    public class Session : IDisposable
    {
        private readonly ISession session;
        private IMechanism signMechanism;
        private IObjectHandle signKey;

        internal Session(Token token, ISession session)
        {
            Token = token;
            this.session = session;
        }

        public Token Token { get; private set; }

        public void Login(UserType userType, string pin)
        {
            TokenException.Run(() => session.Login((CKU)(ulong)userType, pin));
        }

        public void Logout()
        {
            TokenException.Run(() => session.Logout());
        }

        public void FindObjectsInit(P11Attribute[] template)
        {
            List<IObjectAttribute> attributes = new List<IObjectAttribute>();
            foreach (P11Attribute attribute in template)
            {
                attributes.Add(attribute.ToInterop());
            }
            TokenException.Run(() => session.FindObjectsInit(attributes));
        }

        public P11Object[] FindObjects(int maxCount)
        {
            List<IObjectHandle> handles = TokenException.Run(() => session.FindObjects(maxCount));
            return handles.ConvertAll(h => TokenException.Run(() => P11Object.Read(session, h))).ToArray();
        }

        public void FindObjectsFinal()
        {
            TokenException.Run(() => session.FindObjectsFinal());
        }

        /// <summary>
        /// Unlike Net.Sf.Pkcs11, where SignInit starts the operation on the token, this stub only
        /// stores the mechanism and key handle. Nothing reaches the token until Sign, which
        /// initialises and signs in one Pkcs11Interop call, so a bad mechanism or key surfaces as a
        /// TokenException from Sign instead.
        /// </summary>
        public void SignInit(Mechanism mechanism, PrivateKey key)
        {
            signMechanism = Module.Factories.MechanismFactory.Create((Net.Pkcs11Interop.Common.CKM)(ulong)mechanism.Type);
            signKey = key.Handle;
        }

        public byte[] Sign(byte[] data)
        {
            return TokenException.Run(() => session.Sign(signMechanism, signKey, data));
        }

        public void Dispose()
        {
            session.Dispose();
        }
    }
}

namespace Net.Sf.Pkcs11.Wrapper
{
    public enum CKO : ulong
    {
        CERTIFICATE = Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE,
        PRIVATE_KEY = Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY
    }

    public enum CKK : ulong
    {
        RSA = Net.Pkcs11Interop.Common.CKK.CKK_RSA
    }

    public enum CKM : ulong
    {
        RSA_PKCS = Net.Pkcs11Interop.Common.CKM.CKM_RSA_PKCS
    }

    public enum CKR : ulong
    {
        CANCEL = Net.Pkcs11Interop.Common.CKR.CKR_CANCEL,
        FUNCTION_FAILED = Net.Pkcs11Interop.Common.CKR.CKR_FUNCTION_FAILED,
        DEVICE_ERROR = Net.Pkcs11Interop.Common.CKR.CKR_DEVICE_ERROR,
        DEVICE_REMOVED = Net.Pkcs11Interop.Common.CKR.CKR_DEVICE_REMOVED,
        FUNCTION_CANCELED = Net.Pkcs11Interop.Common.CKR.CKR_FUNCTION_CANCELED,
        PIN_INCORRECT = Net.Pkcs11Interop.Common.CKR.CKR_PIN_INCORRECT,
        PIN_INVALID = Net.Pkcs11Interop.Common.CKR.CKR_PIN_INVALID,
        PIN_LEN_RANGE = Net.Pkcs11Interop.Common.CKR.CKR_PIN_LEN_RANGE,
        PIN_EXPIRED = Net.Pkcs11Interop.Common.CKR.CKR_PIN_EXPIRED,
        PIN_LOCKED = Net.Pkcs11Interop.Common.CKR.CKR_PIN_LOCKED,
        TOKEN_NOT_RECOGNIZED = Net.Pkcs11Interop.Common.CKR.CKR_TOKEN_NOT_RECOGNIZED,
        USER_ALREADY_LOGGED_IN = Net.Pkcs11Interop.Common.CKR.CKR_USER_ALREADY_LOGGED_IN,
        USER_NOT_LOGGED_IN = Net.Pkcs11Interop.Common.CKR.CKR_USER_NOT_LOGGED_IN,
        USER_PIN_NOT_INITIALIZED = Net.Pkcs11Interop.Common.CKR.CKR_USER_PIN_NOT_INITIALIZED,
        USER_ANOTHER_ALREADY_LOGGED_IN = Net.Pkcs11Interop.Common.CKR.CKR_USER_ANOTHER_ALREADY_LOGGED_IN
    }
}

namespace Net.Sf.Pkcs11.Objects
{
    using CKK = Net.Sf.Pkcs11.Wrapper.CKK;
    using CKO = Net.Sf.Pkcs11.Wrapper.CKO;

    public abstract class P11Attribute
    {
        internal abstract IObjectAttribute ToInterop();
    }

    public class ObjectClassAttribute : P11Attribute
    {
        private readonly CKO value;

        public ObjectClassAttribute(CKO value)
        {
            this.value = value;
        }

        internal override IObjectAttribute ToInterop()
        {
            return Module.Factories.ObjectAttributeFactory.Create(CKA.CKA_CLASS, (ulong)value);
        }
    }

    public class KeyTypeAttribute : P11Attribute
    {
        private readonly CKK value;

        public KeyTypeAttribute(CKK value)
        {
            this.value = value;
        }

        internal override IObjectAttribute ToInterop()
        {
            return Module.Factories.ObjectAttributeFactory.Create(CKA.CKA_KEY_TYPE, (ulong)value);
        }
    }

    public class ByteArrayAttribute
    {
        internal ByteArrayAttribute(byte[] value)
        {
            Value = value;
        }

        public byte[] Value { get; private set; }
    }

    /// <summary>An object found on the token; the classes below hold the attributes that are read.</summary>
    public class P11Object
    {
        internal IObjectHandle Handle { get; set; }

        /// <summary>
        /// Where Net.Sf.Pkcs11 builds a class-specific object with its attributes, this stub reads
        /// only X.509 certificates (value and ID) and RSA private keys (ID). Any other object comes
        /// back as a bare P11Object carrying just its handle.
        /// </summary>
        internal static P11Object Read(ISession session, IObjectHandle handle)
        {
            List<IObjectAttribute> kind = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CLASS });
            ulong objectClass = kind[0].GetValueAsUlong();
            P11Object result = new P11Object();
            if (objectClass == (ulong)Net.Pkcs11Interop.Common.CKO.CKO_CERTIFICATE
                && session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_CERTIFICATE_TYPE })[0].GetValueAsUlong() == (ulong)CKC.CKC_X_509)
            {
                List<IObjectAttribute> values = session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_VALUE, CKA.CKA_ID });
                result = new X509PublicKeyCertificate(values[0].GetValueAsByteArray(), values[1].GetValueAsByteArray());
            }
            else if (objectClass == (ulong)Net.Pkcs11Interop.Common.CKO.CKO_PRIVATE_KEY
                && session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_KEY_TYPE })[0].GetValueAsUlong() == (ulong)Net.Pkcs11Interop.Common.CKK.CKK_RSA)
            {
                result = new RSAPrivateKey(session.GetAttributeValue(handle, new List<CKA> { CKA.CKA_ID })[0].GetValueAsByteArray());
            }
            result.Handle = handle;
            return result;
        }
    }

    public class X509PublicKeyCertificate : P11Object
    {
        internal X509PublicKeyCertificate(byte[] value, byte[] id)
        {
            Value = new ByteArrayAttribute(value);
            Id = new ByteArrayAttribute(id);
        }

        public ByteArrayAttribute Value { get; private set; }
        public ByteArrayAttribute Id { get; private set; }
    }

    public class PrivateKey : P11Object
    {
    }

    public class RSAPrivateKey : PrivateKey
    {
        internal RSAPrivateKey(byte[] id)
        {
            Id = new ByteArrayAttribute(id);
        }

        public ByteArrayAttribute Id { get; private set; }
    }
}

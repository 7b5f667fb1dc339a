using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;

namespace Common_Tools
{
    //user rights through the LSA API (Windows only) and the certificate stores
    public class Others
    {
        /// <summary>
        /// Same layout as the native LSA string. Length and MaximumLength count bytes, not
        /// characters, and Buffer need not end in a null.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        private const int POLICY_CREATE_ACCOUNT = 0x00000010;
        private const int POLICY_LOOKUP_NAMES = 0x00000800;
        private const int UnicodeEncodingSize = 2;

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaOpenPolicy(LSA_UNICODE_STRING[] SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int AccessMask, out IntPtr PolicyHandle);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaAddAccountRights(IntPtr PolicyHandle, byte[] AccountSid, LSA_UNICODE_STRING[] UserRights, int CountOfRights);

        [DllImport("advapi32.dll", SetLastError = true, PreserveSig = true)]
        private static extern uint LsaEnumerateAccountRights(IntPtr PolicyHandle, byte[] AccountSid, out IntPtr UserRights, out int CountOfRights);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint Status);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr PolicyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr Buffer);

        /// <summary>
        /// Buffer is unmanaged memory that the caller must free with Marshal.FreeHGlobal. For
        /// "SeServiceLogonRight" (19 chars) Length is 38 and MaximumLength is 40, which leaves room
        /// for a terminator.
        /// </summary>
        private static LSA_UNICODE_STRING make_lsa_string(string s)
        {
            LSA_UNICODE_STRING lsa = new LSA_UNICODE_STRING();
            lsa.Buffer = Marshal.StringToHGlobalUni(s);
            lsa.Length = (ushort)(s.Length * UnicodeEncodingSize);
            lsa.MaximumLength = (ushort)((s.Length + 1) * UnicodeEncodingSize);
            return lsa;
        }
        /// <summary>
        /// A null system name opens the local machine's policy. The attributes are otherwise
        /// unused, but Length must hold the struct size.
        /// </summary>
        private static uint open_policy(int access, out IntPtr policy)
        {
            LSA_OBJECT_ATTRIBUTES attributes = new LSA_OBJECT_ATTRIBUTES();
            attributes.Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES));
            return LsaOpenPolicy(null, ref attributes, access, out policy);
        }

        private static byte[] get_sid(SecurityIdentifier sid)
        {
            byte[] data = new byte[sid.BinaryLength];
            sid.GetBinaryForm(data, 0);
            return data;
        }

        //does the current user hold SeServiceLogonRight
        public static bool check_rights()
        {
            IntPtr policy;
            // A policy that can't be opened is reported the same way as a missing right.
            if (open_policy(POLICY_LOOKUP_NAMES, out policy) != 0)
                return false;
            bool res = false;
            IntPtr rights;
            int count;
            if (LsaEnumerateAccountRights(policy, get_sid(WindowsIdentity.GetCurrent().User), out rights, out count) == 0)
            {
                for (int i = 0; i < count; i++)
                {
                    // LSA returns a packed array of count strings, and entry i is read at base + i
                    // * struct size.
                    LSA_UNICODE_STRING right = (LSA_UNICODE_STRING)Marshal.PtrToStructure(
                        new IntPtr(rights.ToInt64() + i * Marshal.SizeOf(typeof(LSA_UNICODE_STRING))), typeof(LSA_UNICODE_STRING));
                    // Length is in bytes, so halving it gives the number of characters to read.
                    if ("SeServiceLogonRight".Equals(Marshal.PtrToStringUni(right.Buffer, right.Length / UnicodeEncodingSize)))
                        res = true;
                }
                // The array belongs to LSA and is freed with LsaFreeMemory only when the
                // enumeration succeeded. The policy handle is closed on both paths.
                LsaFreeMemory(rights);
            }
            LsaClose(policy);
            return res;
        }

        //grants the right to the user: 0 or the Windows error code
        public static long SetRight(string user, string right)
        {
            // An unknown account throws from Translate before any policy handle is opened, so the
            // exception reaches the caller with nothing left to close.
            byte[] sid = get_sid((SecurityIdentifier)new NTAccount(user).Translate(typeof(SecurityIdentifier)));
            IntPtr policy;
            uint status = open_policy(POLICY_CREATE_ACCOUNT | POLICY_LOOKUP_NAMES, out policy);
            if (status != 0)
                return LsaNtStatusToWinError(status);
            LSA_UNICODE_STRING[] rights = new LSA_UNICODE_STRING[] { make_lsa_string(right) };
            status = LsaAddAccountRights(policy, sid, rights, 1);
            // The string buffer is freed right after the call, whatever status came back.
            Marshal.FreeHGlobal(rights[0].Buffer);
            LsaClose(policy);
            // Status 0 converts to 0, so success returns 0.
            return LsaNtStatusToWinError(status);
        }

        public static X509Store getX509Store(string name)
        {
            return new X509Store(name, StoreLocation.LocalMachine);
        }
    }
}

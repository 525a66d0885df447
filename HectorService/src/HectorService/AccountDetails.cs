using System;
using System.Collections.Generic;

namespace HectorService
{
    public class AccountDetails
    {
        public string Username;
        public string PasswordHash;
        public string EmailAddress;
        public string PrivateKey;
        public DateTime LastCheck;

        public Dictionary<string, ModuleKey> Keys;

        public class ModuleKey
        {
            public byte[] Key;
            public byte[] IV;
        }


        public AccountDetails()
        {
            Keys = new Dictionary<string, ModuleKey>();
        }
    }
}

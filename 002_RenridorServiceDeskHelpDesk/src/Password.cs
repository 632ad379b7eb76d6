/*
 * Password value object that holds either plain text plus its SHA1 hash, only a stored hash, or
 * just an already-authenticated flag. Equality and Matches compare hashes made by
 * FormsAuthentication's SHA1 helper. Serialization writes "text:" whenever the text is known and
 * otherwise "hash:", and DeserializeFromString reverses this. Validation applies only when the
 * text is known. Random passwords draw letters and digits from a cryptographic generator.
 */
using Renridor.ServiceDesk.Infrastructure.Domain;
using Renridor.ServiceDesk.Infrastructure.Localization;

namespace Renridor.ServiceDesk.HelpDesk
{
    using System;
    using System.Security.Cryptography;
    using System.Text;

    using System.Web.Security;

    public class Password : IValidatable
    {
        private string _passwordHash;
        private string _passwordText;
        private bool _alreadyAuthenticated;

        /// <summary>
        /// Null and empty input both become empty text, so the hash is that of "" and IsEmpty is
        /// true.
        /// </summary>
        public Password(string password)
        {
            _passwordText = (password == null || password == string.Empty) ? string.Empty : password;
            _passwordHash = CalculatePasswordHash(_passwordText);
        }

        /// <summary>
        /// Leaves text and hash null, so IsPasswordTextKnown is false and two such instances
        /// compare equal on their null hashes.
        /// </summary>
        public Password(bool alreadyAuthenticated)
        {
            _alreadyAuthenticated = alreadyAuthenticated;
        }

        /// <summary>
        /// The generated text goes through the text constructor, so it is known and hashed like
        /// user input.
        /// </summary>
        public Password(int length)
            : this(GeneratePassword(length))
        {
        }

        /// <summary>
        /// Leaves both fields null; DeserializeFromString uses it to set only the hash.
        /// </summary>
        protected Password()
        {
        }

        public static Password Empty
        {
            get { return new Password(string.Empty); }
        }

        /// <summary>
        /// Known means non-null; only the string constructor, directly or via the length
        /// constructor, sets the text.
        /// </summary>
        public bool IsPasswordTextKnown
        {
            get { return (_passwordText != null); }
        }

        public bool IsAlreadyAuthenticated
        {
            get { return _alreadyAuthenticated; }
        }

        public string PasswordText
        {
            get { return _passwordText; }
        }
        
        public bool IsEmpty
        {
            // Recomputes the hash of "" on each call and compares it with the stored hash.
            get { return _passwordHash == CalculatePasswordHash(string.Empty); }
        }

        protected string PasswordHash
        {
            get { return _passwordHash; }
            set { _passwordHash = value; }
        }

        private int MinPasswordLength
        {
            get
            {
                return 6;
            }
        }

        private int MaxPasswordLength
        {
            get
            {
                HashAlgorithm hashAlgorithm = new SHA1CryptoServiceProvider();
                // Because 3 bytes require 4 characters, we need to divide the hash size by 3 and multiply 4 to get the number of base64 characters
                int retVal = (hashAlgorithm.HashSize / 8 / 3) * 4;

                // If there is a remainder, we need to add characters too
                if (hashAlgorithm.HashSize % 3 != 0)
                    retVal++;

                // We also need to subtract again one for the required equals sign
                return retVal - 1;
            }
        }

        /// <summary>
        /// "text:abc123" rebuilds from the text "abc123" and rehashes it; "hash:..." keeps the hash
        /// with null text; any other prefix throws ArgumentException, and a null string throws from
        /// StartsWith.
        /// </summary>
        public static Password DeserializeFromString(string serializationString)
        {
            if (serializationString.StartsWith("text:"))
            {
                return new Password(serializationString.Substring("text:".Length));
            }
            else if (serializationString.StartsWith("hash:"))
            {
                Password password = new Password();
                password._passwordHash = serializationString.Substring("hash:".Length);
                return password;
            }
            else
                throw new ArgumentException("Invalid serialization string");
        }

        /// <summary>
        /// Works for hash-only passwords as well, because only the candidate is hashed.
        /// </summary>
        public bool Matches(string password)
        {
            return CalculatePasswordHash(password) == _passwordHash;
        }

        /// <summary>
        /// Only hashes are compared, so a text-known password equals a hash-only one built from its
        /// own hash.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            if (!(obj is Password))
                return false;

            return (obj as Password).PasswordHash == this._passwordHash;
        }

        public override int GetHashCode()
        {
            return _passwordHash.GetHashCode();
        }

        /// <summary>
        /// Empty text yields two errors, "must be specified" and "needs to be 6 characters",
        /// because length 0 is also below the minimum.
        /// </summary>
        public ValidationResult ValidateForCheckin()
        {
            ValidationResult retVal = new ValidationResult();

            if (!IsPasswordTextKnown)
                return retVal;
            
            if (_passwordText == string.Empty)
            {
                retVal.Errors.Add(
                    new ConstraintViolation(PasswordValidationLabels.PasswordMustBeSpecified));
            }

            if (_passwordText.Length < MinPasswordLength)
            {
                retVal.Errors.Add(
                    new ConstraintViolation(PasswordValidationLabels.PasswordNeedsToBeXCharactersLong, MinPasswordLength));
            }
            else if (_passwordText.Length > MaxPasswordLength)
            {
                retVal.Errors.Add(
                    new ConstraintViolation(PasswordValidationLabels.PasswordCantExceedXCharacters, MaxPasswordLength));
            }

            // Only letters, digits and underscore pass; the loop stops at the first bad character,
            // so "ab-c!" reports one error.
            foreach (char c in _passwordText)
            {
                if (!char.IsLetterOrDigit(c) && c != '_')
                {
                    retVal.Errors.Add(
                        new ConstraintViolation(PasswordValidationLabels.PasswordCanContainOnlyAlphanumeric));
                    break;
                }
            }

            return retVal;
        }

        /// <summary>
        /// Round-trips through DeserializeFromString; while the text is known, the serialized form
        /// carries the plain text, not the hash.
        /// </summary>
        public string SerializeToString()
        {
            if (IsPasswordTextKnown)
            {
                return "text:" + _passwordText;
            }
            else
            {
                return "hash:" + _passwordHash;
            }
        }

        /// <summary>
        /// Each character first picks one of three kinds uniformly, then a lowercase letter 'a' to
        /// 'z', an uppercase letter 'A' to 'Z' or a digit '0' to '9'; upper bounds are exclusive,
        /// and length 0 gives "".
        /// </summary>
        private static string GeneratePassword(int length)
        {
            StringBuilder stringBuilder = new StringBuilder(length);

            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                for (int i = 0 ; i < length ; i++)
                {
                    int charType = NextRandom(random, 0, 3);

                    if (charType == 0)
                        stringBuilder.Append((char)NextRandom(random, 97, 123));
                    else if (1 == charType)
                        stringBuilder.Append((char) NextRandom(random, 65, 91));
                    else if (2 == charType)
                        stringBuilder.Append((char) NextRandom(random, 48, 58));
                }
            }

            return stringBuilder.ToString();
        }

        /// <summary>
        /// Rejection sampling: limit is the largest multiple of range not above uint.MaxValue, so
        /// the modulo is unbiased. For range 26, 4294967295 % 26 = 21, limit = 4294967274, and
        /// values from there up are redrawn. maxValue must exceed minValue, since range 0 divides
        /// by zero.
        /// </summary>
        private static int NextRandom(RandomNumberGenerator random, int minValue, int maxValue)
        {
            uint range = (uint)(maxValue - minValue);
            uint limit = uint.MaxValue - (uint.MaxValue % range);
            byte[] buffer = new byte[4];
            uint value;
            do
            {
                random.GetBytes(buffer);
                value = BitConverter.ToUInt32(buffer, 0);
            } while (value >= limit);

            return (int)(minValue + (value % range));
        }

        /// <summary>
        /// Returns a hexadecimal SHA1 digest; the same input always gives the same string, which
        /// Equals, Matches and IsEmpty rely on.
        /// </summary>
        private string CalculatePasswordHash(string password)
        {
            return FormsAuthentication.HashPasswordForStoringInConfigFile(password, "sha1");
        }
    }
}

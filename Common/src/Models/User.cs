using System;

namespace Common.Models
{
    public class User : ICloneable
    {
        public int Id { get; set; }
        public string UserName { get; set; }

        /// <summary>
        /// The SHA-1 hex of the password, as the user dialog sends it.
        /// </summary>
        public string Password { get; set; }

        public UserLevel UserLevel { get; set; }
        public string Name { get; set; }
        public string LastName { get; set; }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}

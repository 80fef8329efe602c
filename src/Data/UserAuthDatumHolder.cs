using System.Collections.Generic;

namespace Data
{
    public class UserAuthDatumHolder
    {
        // The signed-in user of this client; callers with a holder instance reach it too (C# "Color Color" rule).
        public static UserAuthDatum UserAuthDatum { get; set; }

        /// <summary>
        /// The reference is fixed, but entries can be added and removed freely.
        /// </summary>
        public Dictionary<string, UserAuthDatum> Auths { get; } = new Dictionary<string, UserAuthDatum>();
    }
}

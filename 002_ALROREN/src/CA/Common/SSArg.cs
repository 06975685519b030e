/*
 * Parses a launch argument: URL-safe Base64 text of &-separated items, each a one-letter key, one
 * separator character, then a value that is itself Base64-encoded. Keys U, I, S and P fill Url,
 * Id, Up and Params. A missing Url, Id or Up throws ArgumentNullException.
 */
using System;

namespace CA.Common
{
    public class SSArg
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Up { get; set; }
        public string Params { get; set; }

        public void GetArg(string val)
        {
            var args = Common.FromUrlSafeBase64String(val).Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (var item in args)
            {
                // Items of two characters or fewer are skipped, leaving their property unset; a
                // repeated letter keeps the last value, and unknown letters are ignored.
                if (item.Length > 2)
                {
                    var v = Common.FromUrlSafeBase64String(item.Substring(2));
                    if (item[0] == 'U') Url = v;
                    if (item[0] == 'I') Id = v;
                    if (item[0] == 'S') Up = v;
                    if (item[0] == 'P') Params = v;
                }
            }

            if (string.IsNullOrEmpty(Url) || string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Up))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }
    }
}

using System;

namespace CA.Common
{
    public class SSArg
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Up { get; set; }
        public string Params { get; set; }

        /// <summary>
        /// The outer value is URL-safe Base64 of "&amp;"-joined items; each item is a one-letter
        /// key, one separator character, then its own URL-safe Base64 value.
        /// </summary>
        public void GetArg(string val)
        {
            var overArgs = Common.FromUrlSafeBase64String(val).Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);

            foreach (var oni in overArgs)
            {
                // Items of two characters or fewer carry no value and are skipped; unknown letters
                // are ignored, and a later item with the same letter replaces an earlier one.
                if (oni.Length > 2)
                {
                    var oniVal = Common.FromUrlSafeBase64String(oni.Substring(2));
                    if (oni[0] == 'U') Url = oniVal;
                    if (oni[0] == 'I') Id = oniVal;
                    if (oni[0] == 'S') Up = oniVal;
                    if (oni[0] == 'P') Params = oniVal;
                }
            }

            // Params is optional; Url, Id and Up are required.
            if (string.IsNullOrEmpty(Url) || string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Up))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }
    }
}

/*
 * Decodes and encodes a two-level URL-safe Base64 argument string into six string properties.
 * GetArg decodes the outer layer, splits the text on '&', takes the first character of each item
 * as its key and Base64-decodes everything after the two-character prefix. MakeArgStr writes the
 * same format in reverse, so GetArg can read back its output.
 */
using System;

namespace CA.Common
{
    public class Arg
    {
        public string Url { get; set; }
        public string FileName { get; set; }
        public string Up { get; set; }
        public string QNTokenUrl { get; set; }
        public string QNKey { get; set; }
        public string Params { get; set; }

        public void GetArg(string val)
        {
            // The whole input is decoded first. Each inner value is still Base64 text, which never
            // contains '&', so the split cannot cut a value apart.
            string[] args = Common.FromUrlSafeBase64String(val).Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in args)
            {
                // Items of two characters or fewer carry no value and are skipped, which leaves
                // that property unchanged. An example is "S=", which MakeArgStr writes for an
                // empty value.
                if (item.Length > 2)
                {
                    // Substring(2) expects a one-letter key followed by '='. For example, "U=aGk="
                    // gives key 'U' and value "hi". Unknown letters are decoded and then ignored,
                    // and a repeated key keeps its last value.
                    string v = Common.FromUrlSafeBase64String(item.Substring(2));
                    if (item[0] == 'U')
                    {
                        this.Url = v;
                    }
                    if (item[0] == 'F')
                    {
                        this.FileName = v;
                    }
                    if (item[0] == 'S')
                    {
                        this.Up = v;
                    }
                    if (item[0] == 'P')
                    {
                        this.Params = v;
                    }
                    if (item[0] == 'Q')
                    {
                        this.QNTokenUrl = v;
                    }
                    if (item[0] == 'K')
                    {
                        this.QNKey = v;
                    }
                }
            }
            // Url and FileName are required. The check runs after the loop, so a value assigned
            // before GetArg was called also satisfies it.
            if (string.IsNullOrEmpty(this.Url) || string.IsNullOrEmpty(this.FileName))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }

        public string MakeArgStr()
        {
            // Null optional values become empty strings, so all six keys are always written. Url
            // and FileName are passed as they are.
            return Common.ToUrlSafeBase64String(
                String.Format("U={0}&F={1}&S={2}&P={3}&Q={4}&K={5}",
                   Common.ToUrlSafeBase64String(this.Url),
                   Common.ToUrlSafeBase64String(this.FileName),
                   Common.ToUrlSafeBase64String(this.Up ?? ""),
                   Common.ToUrlSafeBase64String(this.Params ?? ""),
                   Common.ToUrlSafeBase64String(this.QNTokenUrl ?? ""),
                   Common.ToUrlSafeBase64String(this.QNKey ?? "")

                   ));
        }
    }
}

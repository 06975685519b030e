/*
 * Parses the same two-level URL-safe Base64 argument format as Arg, here mapping keys 'U', 'I',
 * 'D' and 'P' to Url, Id, Data and Params. Keys are matched by their first character only: unknown
 * keys are decoded and ignored, and a repeated key keeps its last value.
 */
using System;

namespace CA.Common
{
    public class LOArg
    {
        public string Id { get; set; }
        public string Url { get; set; }
        public string Data { get; set; }
        public string Params { get; set; }

        public void GetArg(string val)
        {
            string[] args = Common.FromUrlSafeBase64String(val).Split("&".ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
            foreach (var item in args)
            {
                if (item.Length > 2)
                {
                    // An inner value that is not valid Base64 throws FormatException here, before
                    // the required-field check.
                    string v = Common.FromUrlSafeBase64String(item.Substring(2));
                    if (item[0] == 'U')
                    {
                        this.Url = v;
                    }
                    if (item[0] == 'I')
                    {
                        this.Id = v;
                    }
                    if (item[0] == 'D')
                    {
                        this.Data = v;
                    }
                    if (item[0] == 'P')
                    {
                        this.Params = v;
                    }
                }
            }
            // Url, Id and Data are required, while Params may stay null. The text given to
            // ArgumentNullException becomes its parameter name.
            if (string.IsNullOrEmpty(Url) || string.IsNullOrEmpty(Id) || string.IsNullOrEmpty(Data))
            {
                throw new ArgumentNullException("必须的参数为空！");
            }
        }
    }
}

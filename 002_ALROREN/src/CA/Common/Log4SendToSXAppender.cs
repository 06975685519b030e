/*
 * A log4net appender that posts each logging event as JSON to Url plus "/api/logs", tagged with
 * AppId and the level name. If the message text is itself a JSON object, its Id and Resource
 * members replace the generated timestamp id and the wrapped Content. Other text is sent whole as
 * Content. Nothing is sent unless both Url and AppId are set. Parse and post failures are
 * swallowed, so a broken endpoint does not surface at the logging call.
 */
using System;
using log4net.Appender;
using log4net.Core;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CA.Common
{
    public class Log4SendToSXAppender : AppenderSkeleton
    {
        private string _url;

        public string Url 
        {
            get
            {
                return _url;
            }
            set
            {
                _url = value;
            }
        }

        public string AppId { get; set; }

        protected override void Append(LoggingEvent loggingEvent)
        {
            string log = loggingEvent.MessageObject.ToString();

            if (!string.IsNullOrEmpty(Url)&&!string.IsNullOrEmpty(AppId))
            {
                // The default id is local time formatted down to milliseconds, so two events in
                // the same millisecond get the same id.
                string logId = DateTime.Now.ToLocalTime().ToString("yyyyMMddHHmmssfff");
                object resource = new { Content = log };

                try
                {
                    // Plain text fails to parse, and a JSON array fails the JObject cast; either
                    // way the empty catch below keeps the default id and resource.
                    var anObj = (JObject)JsonConvert.DeserializeObject(log);

                    if (anObj != null)
                    {
                        if (anObj["Id"] != null)
                        {
                            logId = anObj["Id"].ToString();
                        }

                        if (anObj["Resource"] != null)
                        {
                            resource = anObj["Resource"];
                        }
                    }
                }
                catch
                {

                }

                try
                {
                    string url = Url + "/api/logs";
                    // The fields are serialized with their names as written (Id, AppId, Level,
                    // Resource), not camel-cased.
                    string data = JsonConvert.SerializeObject(new { Id = logId, AppId = AppId, Level = loggingEvent.Level.Name, Resource = resource });

                    HttpHelper.HttpPostJson(url, data, "");
                }
                catch
                {
                }
            }

           
        }

        protected override void Append(LoggingEvent[] loggingEvents)
        {
            
        }
    }
}

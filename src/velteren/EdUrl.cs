using log4net;
using System;
using System.Linq;
using System.Collections.Generic;

namespace velteren
{
    class EdUrl
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(EdUrl));

        private static readonly string SLASH = "/";
        private static readonly string CMD_OPEN = SLASH + "open";
        private static readonly string PROTOCOL = "protocol";
        private static readonly string QUERY = "query";
        private static readonly string PARAM_URL = "url";
        private static readonly string PARAM_BERATER = "berater";
        private static readonly string PARAM_MANDANT = "mandant";
        private static readonly string PARAM_WIRTSCHAFTSJAHR = "wirtschaftsjahr";
        /// <summary>
        /// Accepts one- or two-digit day and month and a two- or four-digit year; every match is
        /// rewritten to STD_WJ_FORMAT.
        /// </summary>
        private static readonly string[] VALID_WJ_FORMATS = new string[] { "dd.MM.yyyy", "dd.M.yyyy", "d.M.yyyy", "d.MM.yyyy", "dd.MM.yy", "dd.M.yy", "d.M.yy", "d.MM.yy" };
        private static readonly string STD_WJ_FORMAT = "dd.MM.yyyy";
        private static readonly string PARAM_CALC_HEAP_SIZE = "calc-heap-size";
        private static readonly string PARAM_DEBUG = "debug";
        /// <summary>
        /// Bit mask that IsDebug tests against the numeric debug parameter.
        /// </summary>
        private static readonly byte DEBUG = 0x1;

        /// <summary>
        /// Keys left out of the URL built by GetOpenUrlForApp; berater, mandant, wirtschaftsjahr
        /// and any other query key pass through.
        /// </summary>
        private static readonly string[] TECH_PARAMS = new string[] { PROTOCOL, QUERY, PARAM_URL, PARAM_CALC_HEAP_SIZE, PARAM_DEBUG };
        internal string url { get; }
        /// <summary>
        /// Parameter name to value, with case-sensitive keys, so 'Berater' does not match
        /// 'berater'.
        /// </summary>
        private readonly IDictionary<string, Value> parameters2value = new System.Collections.Concurrent.ConcurrentDictionary<string, Value>();
        internal List<string> errorMessages { get; } = new List<string>();
        /// <summary>
        /// Only the constructor can set this to false, and only for a malformed wirtschaftsjahr.
        /// </summary>
        internal bool isStartingOk { get; } = true;

        internal EdUrl(string url)
        {
            this.url = url;

            this.ParseQueryString(url);

            // The URL must contain '://'; without it IndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            var protocolSeparatorPos = url.IndexOf("://");
            // eksys://open?key=value corresponds to eksys:///open?key=value
            string protocol = url.Substring(0, protocolSeparatorPos).ToLower();
            // Add, unlike the indexer used below, throws ArgumentException if the query string
            // already supplied a 'protocol' key.
            this.parameters2value.Add(PROTOCOL, new Value(protocol));
            var qry = url.Substring(protocolSeparatorPos + 3);

            qry = qry != null && !qry.StartsWith(SLASH) ? SLASH + qry : qry;

            // Other commands keep only the protocol and the raw query parameters. QUERY is not
            // set, so HasQuery is false and GetOpenUrlForApp returns an empty string.
            if (qry.StartsWith(CMD_OPEN))
            {
                // Example: '/open/?x=1' becomes '/open?x=1'.
                qry = qry.Replace(CMD_OPEN + SLASH, CMD_OPEN);

                this.parameters2value[QUERY] = new Value(qry);
                // An absent berater yields Value(null, ''), which renders as '' and which
                // GetOpenUrlForApp skips.
                this.parameters2value[PARAM_BERATER] = new Value(GetValue(PARAM_BERATER), string.Empty);
                this.parameters2value[PARAM_MANDANT] = new Value(GetValue(PARAM_MANDANT), string.Empty);
                string wj = GetValueOrEmpty(PARAM_WIRTSCHAFTSJAHR);
                if (!string.IsNullOrEmpty(wj))
                {
                    DateTime wjDt;
                    // Example: '1.7.2023' parses with 'd.M.yyyy' and is stored as '01.07.2023'.
                    if (DateTime.TryParseExact(wj, VALID_WJ_FORMATS,
                            System.Globalization.CultureInfo.InvariantCulture,
                            System.Globalization.DateTimeStyles.None, out wjDt))
                    {
                        this.parameters2value[PARAM_WIRTSCHAFTSJAHR] = new Value(wjDt.ToString(STD_WJ_FORMAT));
                    }
                    else
                    {
                        // The bad date is blanked so it is not forwarded, and the message reaches
                        // the opener's error box.
                        this.parameters2value[PARAM_WIRTSCHAFTSJAHR] = new Value(string.Empty);
                        isStartingOk = false;
                        var msg = string.Format("Malformed '{0}' date '{1}' - is not '{2}'.", PARAM_WIRTSCHAFTSJAHR, wj, STD_WJ_FORMAT);
                        this.errorMessages.Add(msg);
                    }
                }

                // True only when the parameter is present and Boolean.TryParse reads it as true; a
                // missing, empty or unparsable value sets false. The flag is set on
                // edkoko.AppStarter for the whole process.
                edkoko.AppStarter.SetCalcHeapSize(IsParamSet(PARAM_CALC_HEAP_SIZE) ? Boolean.TryParse(GetValue(PARAM_CALC_HEAP_SIZE), out var calcHeapSize) && calcHeapSize : false);

                if (Log.IsDebugEnabled)
                {
                    Log.Debug("Parameters-Values: " + string.Join(",",
                        parameters2value.Select(kv => kv.Key + "=" + kv.Value.ToString()).ToArray()));
                }
            }
        }

        private bool IsParamSet(string param)
        {
            return this.parameters2value.ContainsKey(param);
        }

        private bool HasParamValue(string param)
        {
            // A parameter that is present with a null or empty value counts as having no value.
            return this.IsParamSet(param) ? !string.IsNullOrEmpty(this.parameters2value[param].value) : false;
        }

        internal void ClearParameters()
        {
            this.parameters2value.Clear();
        }

        /// <summary>
        /// Three outcomes: null if absent, the default if present but empty, otherwise the value.
        /// </summary>
        private string GetValue(string param)
        {
            if (!IsParamSet(param)) return null;
            if (!HasParamValue(param)) return this.parameters2value[param].@default;
            return this.parameters2value[param].value;
        }

        private string GetValueOrEmpty(string param)
        {
            if (!IsParamSet(param)) return string.Empty;
            if (!HasParamValue(param)) return string.Empty;
            return this.parameters2value[param].value;
        }

        private string GetValueOr(string param, string defaultValue)
        {
            if (!IsParamSet(param)) return defaultValue;
            if (!HasParamValue(param)) return defaultValue;
            return this.parameters2value[param].value;
        }

        /// <summary>
        /// An empty, non-numeric or above-255 value gives 0, because byte.Parse throws and the
        /// exception is swallowed.
        /// </summary>
        private byte GetByteOrZero(string param)
        {
            byte byteResult = 0;
            try
            {
                byteResult = byte.Parse(GetValueOrEmpty(param));
            }
            catch
            {
            }
            return byteResult;
        }

        internal string GetJnlpUrl(string appId)
        {
            // The fallback setting, named by appending 'JnlpUrlProduction' to the app id, is
            // looked up on every call, even when a url parameter overrides it.
            return GetValueOr(PARAM_URL, (string)Properties.Settings.Default[appId + "JnlpUrlProduction"]);
        }

        internal string GetProtocol()
        {
            return this.IsParamSet(PROTOCOL) ? this.parameters2value[PROTOCOL].value : null;
        }

        internal bool HasQuery()
        {
            return this.HasParamValue(QUERY);
        }

        internal string GetQuery()
        {
            return this.IsParamSet(QUERY) ? this.parameters2value[QUERY].value : null;
        }

        internal byte GetDebug()
        {
            return GetByteOrZero(PARAM_DEBUG);
        }

        internal bool IsDebug()
        {
            // Tests bit 0: debug=1 or 3 gives true, 2 gives false.
            return (this.GetDebug() & DEBUG) > 0;
        }

        /// <summary>
        /// Example: berater=12, url=x, mandant=7 gives '/open?berater=12&amp;mandant=7', in
        /// dictionary enumeration order, with values escaped ('a b' becomes 'a%20b'). Returns ''
        /// with no query, and '/open' alone when no business parameter has a value.
        /// </summary>
        internal string GetOpenUrlForApp()
        {
            string qry = string.Empty;
            if (!string.IsNullOrEmpty(this.GetQuery()))
            {
                var builder = new System.Text.StringBuilder(CMD_OPEN);
                int cnt = 0;
                foreach (string p in this.parameters2value.Keys)
                {
                    if (!TECH_PARAMS.Contains(p))
                    {
                        if (!string.IsNullOrEmpty(this.parameters2value[p].value))
                        {
                            builder.Append(cnt == 0 ? "?" : "&").Append(p).Append("=").Append(Uri.EscapeDataString(this.parameters2value[p].value));
                            cnt++;
                        }
                    }
                }
                qry = builder.ToString();
            }
            return qry;
        }

        internal static bool IsOpenUrlForAppValid(string url)
        {
            // '/open' alone fails this check, which sends the opener down its StartAppNew path.
            return !string.IsNullOrEmpty(url) && url.Contains('?');
        }

        private void ParseQueryString(string url = null)
        {
            // Clears the map first, so the constructor starts from an empty map.
            this.parameters2value.Clear();

            if (!string.IsNullOrEmpty(url))
            {
                // Only the text after the first '?' is parsed. HttpUtility decodes percent-escapes
                // and joins repeated keys with commas.
                var idxOfQryDlimiter = url.IndexOf('?');
                String qryStr = null;
                if (idxOfQryDlimiter > -1 && url.Length >= idxOfQryDlimiter + 1)
                {
                    qryStr = url.Substring(idxOfQryDlimiter + 1);
                }
                if (!string.IsNullOrEmpty(qryStr))
                {
                    var queryParams = System.Web.HttpUtility.ParseQueryString(qryStr);
                    // Bare entries such as '?flag' have a null key in the collection and are
                    // skipped.
                    foreach (string key in queryParams.AllKeys.Where(k => k != null))
                    {
                        this.parameters2value.Add(key, new Value(queryParams[key]));
                    }
                }
            }
        }

        internal struct Value
        {
            public string value { get; set; }
            public string @default { get; }

            internal Value(string value, string @default)
            {
                this.value = value;
                this.@default = @default;
            }

            internal Value(string value) : this(value, null) { }

            public override string ToString()
            {
                // Here an empty value wins over the default, unlike in GetValue: Value('', 'x')
                // prints '' while GetValue returns 'x'.
                return (this.value ?? this.@default) ?? "";
            }
        }
    }
}

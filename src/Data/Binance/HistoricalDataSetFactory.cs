/*
 * Loads daily price history for ten fixed symbols from CSV files and turns each row inside a date
 * range into a SymbolHistory record. Each public Get...Hist method only pairs a file name with a
 * symbol key and hands off to GetFromHist. GetFromHist locates the file, checks that the header
 * has seven fields, filters rows by date and builds records, using ParseCsvDecimal for every
 * numeric field. A missing file yields an empty list rather than an error, and the result is
 * always sorted by open time.
 */
using System.Globalization;
using System.Reflection;

namespace MelriVel.Data.Binance
{
    public class HistoricalDataSetFactory
    {
        /// <summary>
        /// File names are resolved against the history folder, and each is paired with a symbol key
        /// in the matching public method below.
        /// </summary>
        protected const string ADA_HIST_FILENAME = "ADA-USD.csv";
        protected const string BTC_HIST_FILENAME = "BTC-USD.csv";
        protected const string DOGE_HIST_FILENAME = "DOGE-USD.csv";
        protected const string ETH_HIST_FILENAME = "ETH-USD.csv";
        protected const string LTC_HIST_FILENAME = "LTC-USD.csv";
        protected const string SHIB_HIST_FILENAME = "SHIB-USD.csv";
        protected const string SOL_HIST_FILENAME = "SOL-USD.csv";
        protected const string TRX_HIST_FILENAME = "TRX-USD.csv";
        protected const string XLM_HIST_FILENAME = "XLM-USD.csv";
        protected const string XRP_HIST_FILENAME = "XRP-USD.csv";        

        public static List<SymbolHistory> GetAdaHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(ADA_HIST_FILENAME, periodStart, periodEnd, "ADAUSDT", path);
        }

        public static List<SymbolHistory> GetBitcoinHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(BTC_HIST_FILENAME, periodStart, periodEnd, "BTCUSDT", path);
        }

        public static List<SymbolHistory> GetDogeHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(DOGE_HIST_FILENAME, periodStart, periodEnd, "DOGEUSDT", path);
        }

        public static List<SymbolHistory> GetEthHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(ETH_HIST_FILENAME, periodStart, periodEnd, "ETHUSDT", path);
        }

        public static List<SymbolHistory> GetLtcHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(LTC_HIST_FILENAME, periodStart, periodEnd, "LTCUSDT", path);
        }

        public static List<SymbolHistory> GetShibHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(SHIB_HIST_FILENAME, periodStart, periodEnd, "SHIBUSDT", path);
        }

        public static List<SymbolHistory> GetSolHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(SOL_HIST_FILENAME, periodStart, periodEnd, "SOLUSDT", path);
        }

        public static List<SymbolHistory> GetTrxHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(TRX_HIST_FILENAME, periodStart, periodEnd, "TRXUSDT", path);
        }

        public static List<SymbolHistory> GetXlmHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(XLM_HIST_FILENAME, periodStart, periodEnd, "XLMUSDT", path);
        }

        public static List<SymbolHistory> GetXrpHist(DateTime periodStart, DateTime periodEnd, string? path = null)
        {
            return GetFromHist(XRP_HIST_FILENAME, periodStart, periodEnd, "XRPUSDT", path);
        }

        /// <summary>
        /// Returns the rows of FileName whose date lies in the inclusive range
        /// periodStart..periodEnd, tagging each row with symbolKey. Every row's date is parsed
        /// before the range test, so a malformed date anywhere in the file throws, even when that
        /// row is outside the range.
        /// </summary>
        protected static List<SymbolHistory> GetFromHist(string FileName, DateTime periodStart, DateTime periodEnd, string symbolKey, string? path = null)
        {
            var results = new List<SymbolHistory>();

            // Without a path, files are read from wwwroot/hist next to the executing assembly.
            string histFile = Path.Combine(string.IsNullOrEmpty(path) ? 
                Path.Combine(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location), "wwwroot", "hist") : path, FileName);

            if (!string.IsNullOrEmpty(histFile) && File.Exists(histFile))
            {
                using (var fs = new FileStream(histFile, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var sr = new StreamReader(fs);
                    var str = sr.ReadLine(); // don't need the header row
                    if (str != null)
                    {
                        // The header is checked only for a count of seven fields. Column names and
                        // order are not compared, so a reordered file passes the check and is then
                        // parsed by position.
                        var pieces = str.Split(",".ToCharArray());
                        if (pieces == null || pieces.Length != 7)
                        {
                            throw new Exception("History file has been altered, cannot continue.");
                        }
                    }

                    // Ids start at 1 and are numbered in file order, counting only the rows that
                    // are kept, before the final sort by openTime.
                    var next_id = 1;
                    // Because this is a do-while on EndOfStream, a file that holds only the header
                    // still runs the loop once: it reads null and exits with no rows.
                    do
                    {
                        str = sr.ReadLine();
                        if (str != null)
                        {
                            var pieces = str.Split(",".ToCharArray());
                            var rowDate = DateTime.Parse(pieces[0], System.Globalization.CultureInfo.InvariantCulture);
                            // Both bounds are inclusive. For date-only values like the sample row,
                            // rowDate is midnight, so a periodEnd at a day's midnight includes
                            // that day's row, while a periodEnd at any earlier time excludes it.
                            if (rowDate >= periodStart && rowDate <= periodEnd)
                            {
                                //Date,Open,High,Low,Close,Adj Close,Volume  2014-09-17,465.864014,468.174011,452.421997,457.334015,457.334015,21056800
                                decimal openPrice = ParseCsvDecimal(pieces[1]);
                                decimal highPrice = ParseCsvDecimal(pieces[2]);
                                decimal lowPrice = ParseCsvDecimal(pieces[3]);
                                decimal closePrice = ParseCsvDecimal(pieces[4]);
                                // Column 5 (Adj Close) is skipped, and volume comes from column 6.
                                decimal twentyFourHourVolume = ParseCsvDecimal(pieces[6]);
                                // Example: open 100 and close 110 give priceChange 10 and
                                // priceChangePercent 0.1, which is a fraction, not a value scaled
                                // by 100. A zero open sets the percent to 0 rather than dividing
                                // by zero.
                                decimal priceChange = closePrice - openPrice;

                                // closeTime is the last tick before the next day (the open plus 24
                                // hours, minus one tick). quoteVolume is volume times the open
                                // price, so volume 2 at open 50 gives 100.
                                results.Add(new SymbolHistory()
                                {
                                    Symbol = symbolKey,
                                    openTime = rowDate.Ticks,
                                    openPrice = openPrice,
                                    closeTime = rowDate.AddHours(24).Ticks - 1,
                                    highPrice = highPrice,
                                    lowPrice = lowPrice,
                                    lastPrice = closePrice,
                                    volume = twentyFourHourVolume,
                                    quoteVolume = twentyFourHourVolume * openPrice,
                                    priceChange = priceChange,
                                    priceChangePercent = openPrice == 0 ? 0 : priceChange / openPrice,
                                    Id = next_id++
                                });
                            }
                        }
                    } while (!sr.EndOfStream);
                } // filestream
            }
            // Sorting by openTime makes the output order independent of the file order, while the
            // Ids still reflect the file order.
            return results.OrderBy((c) => { return c.openTime; }).ToList();
        }

        /// <summary>
        /// Parses a CSV number with the invariant culture, accepting signs, thousands separators
        /// and exponents such as 1.5E-05. A blank or whitespace-only field becomes 0 instead of
        /// throwing, but any other unparsable text still throws.
        /// </summary>
        private static decimal ParseCsvDecimal(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return 0m;
            }

            return decimal.Parse(
                value,
                NumberStyles.AllowLeadingWhite
                    | NumberStyles.AllowTrailingWhite
                    | NumberStyles.AllowLeadingSign
                    | NumberStyles.AllowDecimalPoint
                    | NumberStyles.AllowThousands
                    | NumberStyles.AllowExponent,
                CultureInfo.InvariantCulture);
        }
    }
}

/*
 * Holds a fixed catalog of trading-signal indicator kinds. Each kind has an integer id, bit flags
 * for whether it can signal Sell, Buy or both, and bit flags for the market data series it reads.
 * GetTypes builds a new list that pairs every id with display text, those two flag sets and a
 * class-name string. GetTypesString turns one entry's direction flags back into text. Instances
 * share nothing but the constants and static readonly flags, so entries can be built and read in
 * any order. Callers should find an entry by IndicatorId, because the list is not in id order.
 */
using System.Collections.Generic;

namespace MelriVel.Data
{
    /// <summary>
    /// Each instance is one catalog entry. Every property has a public setter, so a caller can
    /// change an entry after GetTypes returns it. Each GetTypes call builds new objects, though, so
    /// those edits do not carry over into later calls.
    /// </summary>
    public class TradeBotIndicatorType
    {
        /// <summary>
        /// Indicator ids run from 1 to 39 with no gaps or repeats, and GetTypes uses each id
        /// exactly once. A new indicator needs the next unused number plus a matching entry in
        /// GetTypes, or no caller of GetTypes will ever see it.
        /// </summary>
        public const int InTy_HTTransformTrendLineSlope = 1;
        /// <summary>
        /// Ids 1 and 2 are the price and volume variants of the trend-line slope check. In
        /// GetTypes, id 1 declares only the Price data flag and id 2 only the Volume flag.
        /// </summary>
        public const int InTy_HTTransformTrendLineVolumeSlope = 2;
        /// <summary>
        /// Ids 3 and 4 compare the current value against the trend line, while 1 and 2 look at its
        /// slope. Their GetTypes entries reuse the class-name strings of 1 and 2 respectively.
        /// </summary>
        public const int InTy_HTTransformTrendLinePriceComp = 3;
        public const int InTy_HTTransformTrendLineVolumeComp = 4;

        /// <summary>
        /// Ids 5 and 6 both declare Price|Volume data, which is 1 + 65536 = 65537, and both
        /// direction flags.
        /// </summary>
        public const int InTy_DirectionalMovementIndex = 5;
        public const int InTy_AverageDirectionalIndex = 6;

        /// <summary>
        /// Id 7 is the price variant and id 8 the volume variant. In GetTypes both carry
        /// Price|Volume data flags and the same abbreviation, RSI, so only the id tells them apart.
        /// </summary>
        public const int InTy_RelativeStrengthIndex = 7;
        public const int InTy_RelativeStrengthVolumeIndex = 8;

        /// <summary>
        /// Moving-average ids come in price/volume pairs: 9/10 simple, 11/12 exponential and 13/14
        /// weighted. GetTypes lists the weighted pair before the exponential pair, one of two
        /// places where list order departs from id order.
        /// </summary>
        public const int InTy_SimpleMovingAverage = 9;
        /// <summary>
        /// Id 10 declares only Volume data, unlike the exponential volume variant 12, which
        /// declares Price|Volume.
        /// </summary>
        public const int InTy_SimpleMovingVolumeAverage = 10;

        /// <summary>
        /// Ids 11 and 12 both declare Price|Volume data. Only their abbreviation and class-name
        /// string (dna-type-1 versus dna-type-2) differ in flags-related fields.
        /// </summary>
        public const int InTy_ExponentialMovingAverage = 11;
        public const int InTy_ExponentialMovingVolumeAverage = 12;

        /// <summary>
        /// Ids 13 and 14 declare a single data flag each: Price for 13 and Volume for 14.
        /// </summary>
        public const int InTy_WeightedMovingAverage = 13;
        public const int InTy_WeightedMovingVolumeAverage = 14;

        /// <summary>
        /// Id 15 declares five data flags (price, volume, open, low, high), whose sum is 1 + 16 +
        /// 256 + 4096 + 65536 = 69905, or 0x11111 in hex.
        /// </summary>
        public const int InTy_ElevatorRide = 15;

        /// <summary>
        /// Ids 16 and 17 are the first dna-type-3 entries. In GetTypes, every id with the ML_
        /// prefix, plus 22 and 23, uses that class-name string.
        /// </summary>
        public const int InTy_ML_FastTreePrediction = 16;
        public const int InTy_ML_SSAPrediction = 17;

        /// <summary>
        /// Spike detection is split by direction: 18/19 get only the Sell flag and 20/21 only the
        /// Buy flag. The price and volume variants within one direction share one abbreviation,
        /// SSA_SS or SSA_SB.
        /// </summary>
        public const int InTy_ML_SSASpikeDetectionSell = 18;
        public const int InTy_ML_SSASpikeDetectionVolumeSell = 19;

        /// <summary>
        /// GetTypes lists the Buy pair 20/21 before the Sell pair 18/19. This is the second place
        /// where index order and id order disagree.
        /// </summary>
        public const int InTy_ML_SSASpikeDetectionBuy = 20;
        public const int InTy_ML_SSASpikeDetectionVolumeBuy = 21;

        /// <summary>
        /// Ids 22 and 23 are the price and volume variants that GetTypes labels weighted linear
        /// trend forecasting. They declare Price and Volume data respectively, with both direction
        /// flags.
        /// </summary>
        public const int InTy_GetPolynomialForecast = 22;
        public const int InTy_GetPolynomialForecastVolume = 23;

        /// <summary>
        /// Ids 24 to 28 all get both direction flags. Among them, only 27 and 28 are marked
        /// dna-type-2 and declare volume data; 24 to 26 declare Price alone.
        /// </summary>
        public const int InTy_MACD = 24;
        public const int InTy_BollingerBands = 25;
        public const int InTy_RateOfChange = 26;
        public const int InTy_OnBalanceVolume = 27;
        /// <summary>
        /// Id 28 declares Price|Volume|highPrice|lowPrice, which is 1 + 65536 + 256 + 16 = 65809,
        /// or 0x10111.
        /// </summary>
        public const int InTy_VWAP = 28;

        /// <summary>
        /// Ids 29 and 31 are Buy-only, while 30 and 32 are Sell-only, and each of the four declares
        /// Price data alone. Together with 18 to 21, these are the eight single-direction entries;
        /// every other entry carries both flags.
        /// </summary>
        public const int InTy_ML_SrCnnAnomalyDetectionBuy = 29;
        public const int InTy_ML_SrCnnAnomalyDetectionSell = 30;

        /// <summary>
        /// Id 31 carries TypeId 16 and id 32 carries TypeId 1, so GetTypesString returns Buy and
        /// Sell for them respectively.
        /// </summary>
        public const int InTy_ML_SSAChangePointBuy = 31;
        public const int InTy_ML_SSAChangePointSell = 32;

        /// <summary>
        /// Ids 33 to 36 are next-price predictors that share the five-series data mask 69905 and
        /// both direction flags. Only their texts tell them apart.
        /// </summary>
        public const int InTy_ML_FastTreeTweediePrediction = 33;
        public const int InTy_ML_FastForestPrediction = 34;
        public const int InTy_ML_LightGbmPrediction = 35;
        public const int InTy_ML_SdcaPrediction = 36;

        /// <summary>
        /// Id 37 is described as a classifier rather than a price regressor. Its catalog flags and
        /// class-name string still match those of 33 to 36.
        /// </summary>
        public const int InTy_ML_GamClassifierPrediction = 37;

        /// <summary>
        /// Id 38's description says it combines three base predictors. The catalog records that
        /// only as text, with the same flags as 33 to 36.
        /// </summary>
        public const int InTy_ML_StackingEnsemblePrediction = 38;

        /// <summary>
        /// Id 39 is the highest id, and GetTypes also places it last. The final element is
        /// therefore the highest id, even though the middle of the list is out of order.
        /// </summary>
        public const int InTy_ML_SSABandForecast = 39;

        /// <summary>
        /// For catalog entries, this equals one of the InTy_ constants. It is the only field that
        /// is unique across the list, so lookups should key on it.
        /// </summary>
        public int IndicatorId { get; set; }
        /// <summary>
        /// Holds the Sell/Buy direction flags, which are 1, 16 or 17 in the catalog, not an
        /// indicator id. GetTypesString reads it.
        /// </summary>
        public int TypeId { get; set; }
        /// <summary>
        /// Names are unique across the catalog, but nothing here enforces that.
        /// </summary>
        public string IndicatorName { get; set; }
        public string IndicatorLink { get; set; }
        public string IndicatorAuthor { get; set; }
        /// <summary>
        /// Abbreviations repeat across entries: RSI, HTTTL Volume, SSA_SB and SSA_SS each appear
        /// twice. They cannot serve as keys.
        /// </summary>
        public string IndicatorAbrevName { get; set; }
        public string IndicatorDescription { get; set; }
        /// <summary>
        /// In the catalog this holds dna-type-1, dna-type-2 or dna-type-3. Nothing in this class
        /// reads or interprets it.
        /// </summary>
        public string IndicatorClassName { get; set; }
        /// <summary>
        /// An OR of DnaDataType_ flags naming the series an indicator reads. Test one series with a
        /// mask such as (IndicatorDataTypes &amp; DnaDataType_Volume) != 0; for an entry declaring
        /// 69905, that gives 65536, which is non-zero.
        /// </summary>
        public int IndicatorDataTypes { get; set; }
        /// <summary>
        /// Direction flags: Sell is bit 0 (value 1) and Buy is bit 4 (value 16), so both together
        /// make 17. They are static readonly rather than const, so they cannot appear as switch
        /// case labels or in other constant expressions.
        /// </summary>
        public static readonly int TradeBotIndicatorTypeSell = 0b0_0000_0001;
        public static readonly int TradeBotIndicatorTypeBuy = 0b0_0001_0000;
        /// <summary>
        /// Data-type flags use one bit per hex digit: 0x1, 0x10, 0x100, 0x1000, 0x10000 and
        /// 0x100000. A combined mask therefore reads as a row of 0s and 1s in hex. Price and
        /// lowPrice have the same numbers as Sell and Buy, so a data mask must be tested only
        /// against these flags, never against the direction constants.
        /// </summary>
        public static readonly int DnaDataType_Price = 0b0_0000_0001;
        public static readonly int DnaDataType_lowPrice = 0b0_0001_0000;
        public static readonly int DnaDataType_highPrice = 0b0001_0000_0000;
        public static readonly int DnaDataType_openPrice = 0b0001_0000_0000_0000;
        public static readonly int DnaDataType_Volume = 0b0001_0000_0000_0000_0000;
        /// <summary>
        /// QuoteVolume is bit 20, which is 0x100000 or 1048576 and the highest flag defined. All
        /// six data flags ORed together still fit in a positive int.
        /// </summary>
        public static readonly int DnaDataType_QuoteVolume = 0b0001_0000_0000_0000_0000_0000;
        /// <summary>
        /// Copies each argument straight into its property with no checks. Null strings and flag
        /// values outside the defined bits are stored as given. The parameter order (id, direction
        /// flags, name, abbreviation, author, link, class name, data flags, description) differs
        /// from the property order, and catalog calls depend on it by position, so swapping two
        /// adjacent string arguments would still compile.
        /// </summary>
        public TradeBotIndicatorType(int Id, int typeId, string name, string abv, string author, string link,
            string className, int dataTypes, string desc)
        {
            IndicatorName = name;
            IndicatorAuthor = author;
            IndicatorLink = link;
            // typeId carries the direction flags, not the indicator kind; the kind comes from Id
            // into IndicatorId.
            TypeId = typeId;
            IndicatorId = Id;
            IndicatorAbrevName = abv;
            IndicatorDescription = desc;
            IndicatorClassName = className;
            // dataTypes is stored without being checked against the defined data-type bits.
            IndicatorDataTypes = dataTypes;
        }


        /// <summary>
        /// Builds a new list of 39 new entries on every call, one per InTy_ constant, so callers
        /// may change the result without affecting other callers. The list is not sorted by id.
        /// Indexes 0 to 9 hold ids 1 to 10, but index 10 holds id 13, because 13/14 precede 11/12
        /// and 20/21 precede 18/19. Search by IndicatorId rather than by index.
        /// </summary>
        public static List<TradeBotIndicatorType> GetTypes()
        {
            // The collection initializer adds entries in written order, and that is the order
            // callers see. Each entry passes its id constant first and its direction flags second;
            // Buy-only and Sell-only entries differ only in that second argument.
            var types = new List<TradeBotIndicatorType>()
            {
                new TradeBotIndicatorType(InTy_HTTransformTrendLineSlope,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "HT Transfrom Trend Line Slope", "HTTTL",
                    "John F. Ehlers, Ph.D", "https://en.wikipedia.org/wiki/Hilbert_transform", "dna-type-1", DnaDataType_Price,
                    "This indicator is like a moving average with less lag. Your bot will try to signal Buy if the Instantaneous Trendline has a positive slope and signal Sell if the Instantaneous Trendline has a negative slope."),
                new TradeBotIndicatorType(InTy_HTTransformTrendLineVolumeSlope,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "HT Transfrom Trend Line Volume Slope", "HTTTL Volume",
                    "John F. Ehlers, Ph.D", "https://en.wikipedia.org/wiki/Hilbert_transform", "dna-type-2", DnaDataType_Volume,
                    "This indicator is like a moving average on volume with less lag. Your bot will try to signal Buy if the Instantaneous Trendline has a positive slope and signal Sell if the Instantaneous Trendline has a negative slope."),
                new TradeBotIndicatorType(InTy_HTTransformTrendLinePriceComp,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Price compared to HT Transfrom Trend Line",
                    "HTTTL Price", "John F. Ehlers, Ph.D", "https://en.wikipedia.org/wiki/Hilbert_transform", "dna-type-1",
                    DnaDataType_Price,
                    "This indicator is like a moving average with less lag. Your bot will try to signal Buy if the current price for the asset is above the HT Instantaneous Trendline and signal Sell if the current price is below the Instantaneous Trendline."),
                new TradeBotIndicatorType(InTy_HTTransformTrendLineVolumeComp,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Volume compared to HT Transfrom Trend Line of Volume",
                    "HTTTL Volume", "John F. Ehlers, Ph.D", "https://en.wikipedia.org/wiki/Hilbert_transform",
                    "dna-type-2", DnaDataType_Volume,
                    "This indicator is like a moving average with less lag. Your bot will try to signal Buy if the current price for the asset is above the HT Instantaneous Trendline and signal Sell if the current price is below the Instantaneous Trendline."),

                new TradeBotIndicatorType(InTy_DirectionalMovementIndex,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Directional Movement Index", "DMI",
                    "J. Welles Wilder", "https://www.investopedia.com/terms/d/dmi.asp", "dna-type-1",
                    DnaDataType_Price | DnaDataType_Volume,
                    "This indicator identifies the direction the price of an asset is moving. Your bot will signal  Buy when there is more upward pressure than downward pressure in the price. Conversely, your bot will signal Sell when the pressure is negative."),
                new TradeBotIndicatorType(InTy_AverageDirectionalIndex,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Average Directional Index", "ADX", "J. Welles Wilder",
                    "https://www.investopedia.com/terms/a/adx.asp", "dna-type-1", DnaDataType_Price | DnaDataType_Volume,
                    "This indicator measures the strength of the overall trend, regardless of direction. Your bot will signal Buy when the trend is strengthening upward and Sell when the trend is strengthening downward."),

                new TradeBotIndicatorType(InTy_RelativeStrengthIndex,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Relative Strength Index", "RSI", "J. Welles Wilder",
                    "https://www.investopedia.com/terms/r/rsi.asp", "dna-type-1", DnaDataType_Price | DnaDataType_Volume,
                    "This indicator is a momentum indicator used by your bot to measure the speed and magnitude of an asset&apos;s recent price changes to evaluate overvalued or undervalued conditions in the price of that asset to signal Buy and Sell actions."),
                new TradeBotIndicatorType(InTy_RelativeStrengthVolumeIndex,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Relative Strength Index of Volume", "RSI",
                    "J. Welles Wilder", "https://www.investopedia.com/terms/r/rsi.asp", "dna-type-2",
                    DnaDataType_Price | DnaDataType_Volume,
                    "This indicator is a momentum indicator used by your bot to measure the speed and magnitude of an asset&apos;s recent volume changes to evaluate overvalued or undervalued conditions in the price of that asset to signal Buy and Sell actions."),

                new TradeBotIndicatorType(InTy_SimpleMovingAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Simple Moving Average", "SMA", "MelriVel",
                    "https://www.investopedia.com/terms/s/sma.asp", "dna-type-1", DnaDataType_Price,
                    "This indicator is an arithmetic moving average calculated by adding recent prices and then dividing that figure by the number of time periods in the calculation average. Your bot will signal Buy when there is more upward pressure than downward pressure in the price. Conversely, your bot will signal Sell ."),
                new TradeBotIndicatorType(InTy_SimpleMovingVolumeAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Simple Moving Average of Volume", "SMA V", "MelriVel",
                    "https://www.investopedia.com/terms/s/sma.asp", "dna-type-2", DnaDataType_Volume,
                    "This indicator is an arithmetic moving average calculated by adding recent prices and then dividing that figure by the number of time periods in the calculation average. Your bot will signal Buy when there is more upward pressure than downward pressure in the price. Conversely, your bot will signal Sell ."),

                new TradeBotIndicatorType(InTy_WeightedMovingAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Weighted Moving Average", "WMA", "MelriVel",
                    "https://www.tradingview.com/scripts/simplemovingaverage/", "dna-type-1", DnaDataType_Price,
                    "This indicator is similar to the Simple Moving Average (SMA), except the Weighted Moving Average (WMA) adds more significance to more recent data points. Your bot will signal Buy when there is more upward pressure than downward pressure in the price. Conversely, your bot will signal Sell ."),
                new TradeBotIndicatorType(InTy_WeightedMovingVolumeAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Weighted Moving Average of Volume", "WMA V",
                    "MelriVel", "https://www.tradingview.com/scripts/simplemovingaverage/", "dna-type-2", DnaDataType_Volume,
                    "This indicator is similar to the Simple Moving Average (SMA V), except the Weighted Moving Average (WMA) adds more significance to more recent data points. Your bot will signal Buy when there is more upward pressure than downward pressure in the price. Conversely, your bot will signal Sell ."),

                new TradeBotIndicatorType(InTy_ExponentialMovingAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Exponential Moving Average", "EMA", "MelriVel",
                    "https://www.investopedia.com/terms/e/ema.asp", "dna-type-1", DnaDataType_Price | DnaDataType_Volume,
                    "This indicator is a type of moving average that places a greater weight and significance on the most recent data points. Your bot will use that weight to signal Buy when the average has a positive slope. Conversely, your bot will signal Sell ."),
                new TradeBotIndicatorType(InTy_ExponentialMovingVolumeAverage,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Exponential Moving Average of Volume", "EMA V",
                    "MelriVel", "https://www.investopedia.com/terms/e/ema.asp", "dna-type-2",
                    DnaDataType_Price | DnaDataType_Volume,
                    "This indicator is a type of moving average that places a greater weight and significance on the most recent data points. Your bot will use that weight to signal Buy when the average has a positive slope. Conversely, your bot will signal Sell ."),

                new TradeBotIndicatorType(InTy_ElevatorRide,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Elevator Ride", "ER", "ZenlaNex",
                    "https://www.melrivel.example/algos/elevatorride", "dna-type-2",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator is a calculation that takes into account the varying degrees of importance of the recent numbers in a data set. Your bot will calculate a weight that includes volume and signal Buy when the recent changes are positive. Conversely, your bot will signal Sell ."),

                new TradeBotIndicatorType(InTy_ML_FastTreePrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "ML FastTree Method", "MLFT", "Microsoft",
                    "https://arxiv.org/abs/1505.01866", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator is an efficient implementation of the MART gradient boosting algorithm. Gradient boosting is a machine learning technique for regression problems. It will signal Buy when it predicts a rise in price. Conversely, your bot will signal Sell when the prediction is negative."),
                new TradeBotIndicatorType(InTy_ML_SSAPrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "ML Singular Spectrum Analysis Forcasting Method",
                    "SSA_F", "Microsoft", "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator is a nonparametric spectral estimation method. It combines elements of classical time series analysis, multivariate statistics, multivariate geometry, dynamical systems and signal processing to make a prediction on the upcoming price. Your bot will signal a Buy when it predicts a rise in price. Conversely, your bot will signal Sell ."),
                new TradeBotIndicatorType(InTy_ML_SSASpikeDetectionBuy, TradeBotIndicatorTypeBuy,
                    "ML Spike detection Buy via Singular Spectrum Analysis",
                    "SSA_SB", "MelriVel", "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator is a nonparametric spectral estimation method. It combines elements of classical time series analysis, multivariate statistics, multivariate geometry, dynamical systems and signal processing to make a detection of recent spikes of price. Your bot will signal a Buy when you bot has detected a spike within your decision rounds."),
                new TradeBotIndicatorType(InTy_ML_SSASpikeDetectionVolumeBuy, TradeBotIndicatorTypeBuy,
                    "ML Spike detection Buy via Singular Spectrum Analysis on Volume", "SSA_SB", "MelriVel",
                    "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3", DnaDataType_Volume,
                    "This indicator is a nonparametric spectral estimation method. It combines elements of classical time series analysis, multivariate statistics, multivariate geometry, dynamical systems and signal processing to make a detection of recent spikes of price. Your bot will signal a Buy when you bot has detected a spike within your decision rounds."),
                new TradeBotIndicatorType(InTy_ML_SSASpikeDetectionSell, TradeBotIndicatorTypeSell,
                    "ML Spike detection Sell via Singular Spectrum Analysis", "SSA_SS", "MelriVel",
                    "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3", DnaDataType_Price,
                    "This indicator is a nonparametric spectral estimation method. It combines elements of classical time series analysis, multivariate statistics, multivariate geometry, dynamical systems and signal processing to make a detection of recent spikes of price. Your bot will signal a Sell when you bot has detected a spike within your decision rounds."),
                new TradeBotIndicatorType(InTy_ML_SSASpikeDetectionVolumeSell, TradeBotIndicatorTypeSell,
                    "ML Spike detection Sell via Singular Spectrum Analysis on Volume", "SSA_SS", "MelriVel",
                    "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3", DnaDataType_Volume,
                    "This indicator is a nonparametric spectral estimation method. It combines elements of classical time series analysis, multivariate statistics, multivariate geometry, dynamical systems and signal processing to make a detection of recent spikes of price. Your bot will signal a Sell when you bot has detected a spike within your decision rounds."),

                new TradeBotIndicatorType(InTy_GetPolynomialForecast,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Weighted Linear Trend Forecasting", "WLR_P",
                    "MelriVel", "https://en.wikipedia.org/wiki/Linear_regression", "dna-type-3", DnaDataType_Price,
                    "This indicator uses weighted linear regression with exponential decay to fit a trend line through recent prices, giving more weight to recent data points. It extrapolates one bar forward to predict the next price. Deterministic across GPU devices. Works best in trending markets with clear directional momentum."),
                new TradeBotIndicatorType(InTy_GetPolynomialForecastVolume,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Weighted Linear Trend Volume Forecasting", "WLR_V",
                    "MelriVel", "https://en.wikipedia.org/wiki/Linear_regression", "dna-type-3", DnaDataType_Volume,
                    "This indicator uses weighted linear regression with exponential decay to fit a trend line through recent volume data, giving more weight to recent data points. It extrapolates one bar forward to predict the next volume. Deterministic across GPU devices. Works best in trending markets with clear directional momentum."),

                new TradeBotIndicatorType(InTy_MACD,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Moving Average Convergence Divergence", "MACD", "Gerald Appel",
                    "https://www.investopedia.com/terms/m/macd.asp", "dna-type-1",
                    DnaDataType_Price,
                    "This indicator is a trend-following momentum indicator that shows the relationship between two exponential moving averages (EMA 12 and EMA 26) of an asset's price. Your bot will signal Buy when the MACD histogram is rising (MACD line diverging above signal line) and signal Sell when the histogram is falling (MACD line converging below signal line)."),
                new TradeBotIndicatorType(InTy_BollingerBands,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Bollinger Bands", "BB", "John Bollinger",
                    "https://www.investopedia.com/terms/b/bollingerbands.asp", "dna-type-1",
                    DnaDataType_Price,
                    "Bollinger Bands measure volatility by placing bands 2 standard deviations above and below a moving average. Your bot will signal Buy when price touches the lower band (oversold mean-reversion) and Sell when price touches the upper band (overbought mean-reversion)."),
                new TradeBotIndicatorType(InTy_RateOfChange,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Rate of Change", "ROC", "MelriVel",
                    "https://www.investopedia.com/terms/r/rateofchange.asp", "dna-type-1",
                    DnaDataType_Price,
                    "Rate of Change measures the percentage change between the current price and the price N bars ago. Your bot will signal Buy when momentum is positive (price rising) and Sell when momentum is negative (price falling)."),
                new TradeBotIndicatorType(InTy_OnBalanceVolume,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "On-Balance Volume", "OBV", "Joseph Granville",
                    "https://www.investopedia.com/terms/o/onbalancevolume.asp", "dna-type-2",
                    DnaDataType_Price | DnaDataType_Volume,
                    "On-Balance Volume tracks cumulative volume flow to detect accumulation and distribution. Your bot will signal Buy when volume is flowing into the asset (OBV rising above its moving average) and Sell when volume is flowing out (OBV falling below its moving average). OBV often leads price, catching institutional buying/selling before price reacts."),
                new TradeBotIndicatorType(InTy_VWAP,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy, "Volume-Weighted Average Price", "VWAP", "MelriVel",
                    "https://www.investopedia.com/terms/v/vwap.asp", "dna-type-2",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_highPrice | DnaDataType_lowPrice,
                    "VWAP calculates the average price weighted by volume, representing the true fair value where most trading occurred. Your bot will signal Buy when price drops significantly below VWAP (discount to fair value, mean-reversion expected) and Sell when price rises significantly above VWAP (premium to fair value)."),

                new TradeBotIndicatorType(InTy_ML_SrCnnAnomalyDetectionBuy,
                    TradeBotIndicatorTypeBuy,
                    "ML SR-CNN Anomaly Detection Buy", "SRCNN_B", "Microsoft",
                    "https://arxiv.org/abs/1906.03821", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator uses Spectral Residual and Convolutional Neural Network anomaly detection to identify contextual price anomalies. Unlike standard spike detection, SR-CNN evaluates whether a price movement is anomalous relative to its surrounding context — a 2% move might be normal during volatile periods but anomalous during calm ones. Your bot will signal Buy when a contextual anomaly suggests a buying opportunity."),
                new TradeBotIndicatorType(InTy_ML_SrCnnAnomalyDetectionSell,
                    TradeBotIndicatorTypeSell,
                    "ML SR-CNN Anomaly Detection Sell", "SRCNN_S", "Microsoft",
                    "https://arxiv.org/abs/1906.03821", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator uses Spectral Residual and Convolutional Neural Network anomaly detection to identify contextual price anomalies. SR-CNN evaluates whether a price movement is anomalous relative to its surrounding context, catching anomalies that fixed-threshold detectors miss. Your bot will signal Sell when a contextual anomaly suggests prices are elevated beyond what the current context supports."),

                new TradeBotIndicatorType(InTy_ML_SSAChangePointBuy,
                    TradeBotIndicatorTypeBuy,
                    "ML SSA Change Point Detection Buy", "SSACP_B", "MelriVel",
                    "https://en.wikipedia.org/wiki/Change_detection", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator detects fundamental regime changes in the price series using SSA change point analysis. While spike detectors find individual outlier points, change point detection identifies when the entire statistical distribution shifts — like a market transitioning from bearish to bullish. Your bot will signal Buy when a regime change is detected with upward price momentum."),
                new TradeBotIndicatorType(InTy_ML_SSAChangePointSell,
                    TradeBotIndicatorTypeSell,
                    "ML SSA Change Point Detection Sell", "SSACP_S", "MelriVel",
                    "https://en.wikipedia.org/wiki/Change_detection", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator detects fundamental regime changes in the price series using SSA change point analysis. Change point detection identifies when the entire statistical distribution shifts — catching transitions from bullish to bearish conditions that individual indicators miss. Your bot will signal Sell when a regime change is detected with downward price momentum."),

                new TradeBotIndicatorType(InTy_ML_FastTreeTweediePrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML FastTree Tweedie Method", "MLFTW", "Microsoft",
                    "https://arxiv.org/abs/1505.01866", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator uses FastTree Tweedie regression, a gradient boosting algorithm with a Tweedie loss function that handles skewed distributions better than standard squared-error loss. Crypto price movements are heavily right-skewed, making Tweedie particularly well-suited. It predicts the next closing price from OHLCV and time features, signaling Buy when the prediction exceeds the current price and Sell when below."),
                new TradeBotIndicatorType(InTy_ML_FastForestPrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML FastForest Method", "MLFF", "Microsoft",
                    "https://en.wikipedia.org/wiki/Random_forest", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator uses FastForest random forest regression, which builds many independent decision trees and averages their predictions. Unlike gradient boosting (FastTree), random forests are more robust to overfitting on noisy data. It predicts the next closing price from OHLCV and time features, signaling Buy when above and Sell when below the current price."),
                new TradeBotIndicatorType(InTy_ML_LightGbmPrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML LightGBM Method", "MLLGBM", "Microsoft",
                    "https://arxiv.org/abs/1711.08789", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator uses LightGBM (Light Gradient Boosting Machine), Microsoft's high-performance gradient boosting framework. LightGBM uses histogram-based splitting and leaf-wise tree growth for faster training and often better accuracy than traditional gradient boosting. It predicts the next closing price from OHLCV and time features, signaling Buy when above and Sell when below the current price."),
                new TradeBotIndicatorType(InTy_ML_SdcaPrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML SDCA Method", "MLSDCA", "Microsoft",
                    "https://arxiv.org/abs/1209.1873", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator uses SDCA (Stochastic Dual Coordinate Ascent) linear regression, a fast and efficient algorithm that serves as an excellent baseline predictor. SDCA trains very quickly and captures linear relationships in the data. It predicts the next closing price from OHLCV and time features, signaling Buy when above and Sell when below the current price. Works well as an ensemble complement to tree-based methods."),

                new TradeBotIndicatorType(InTy_ML_GamClassifierPrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML GAM Directional Classifier", "MLGAM", "Microsoft",
                    "https://en.wikipedia.org/wiki/Generalized_additive_model", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator uses a Generalized Additive Model (GAM), a glass-box machine learning classifier that predicts whether the next bar will close up or down and how confident it is. Unlike the price-regression indicators, GAM outputs a calibrated probability and learns a separate shape function per feature, making its decisions explainable. Your bot will signal Buy when the model predicts an up move with confidence above 50% and Sell when it predicts a down move."),

                new TradeBotIndicatorType(InTy_ML_StackingEnsemblePrediction,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML Stacking Ensemble", "MLSTK", "MelriVel",
                    "https://en.wikipedia.org/wiki/Ensemble_learning#Stacking", "dna-type-3",
                    DnaDataType_Price | DnaDataType_Volume | DnaDataType_openPrice | DnaDataType_lowPrice | DnaDataType_highPrice,
                    "This indicator combines three diverse machine-learning predictors - FastTree gradient boosting, LightGBM, and SDCA linear regression - into a single stacked model. It trains each base model, then trains a final FastTree meta-model on their predictions so the ensemble learns how much to trust each member in current conditions. Stacking usually outperforms any single predictor. Your bot will signal Buy when the ensemble predicts a higher next price and Sell when it predicts a lower one."),

                new TradeBotIndicatorType(InTy_ML_SSABandForecast,
                    TradeBotIndicatorTypeSell | TradeBotIndicatorTypeBuy,
                    "ML SSA Confidence-Band Forecast", "SSA_CB", "MelriVel",
                    "https://en.wikipedia.org/wiki/Singular_spectrum_analysis", "dna-type-3",
                    DnaDataType_Price,
                    "This indicator extends Singular Spectrum Analysis forecasting by using the model's own confidence interval. It forecasts the next price and a band around it. When the entire confidence band is above the current price, your bot signals a strong Buy; when the band is entirely below, a strong Sell. When the band straddles the current price, the model is uncertain, so the signal is intentionally weakened. This makes it more selective than plain SSA forecasting, acting decisively only when the forecast is confident.")
            };
            // The list is returned directly and is not cached or stored, so any change to it or
            // its entries is gone on the next call.
            return types;
        }

        /// <summary>
        /// Turns TypeId into text by testing the Sell bit first and the Buy bit second, so output
        /// always reads in Sell,Buy order. TypeId 1 gives Sell, 16 gives Buy and 17 gives Sell,Buy.
        /// Zero, or any value with neither bit set, gives an empty string; other bits are ignored.
        /// </summary>
        public string GetTypesString()
        {
            // A capacity of 32 covers the longest possible result, Sell,Buy, which is 8
            // characters, without growing the builder.
            System.Text.StringBuilder sb = new System.Text.StringBuilder(32);
            // The mask isolates bit 0. The test > 0 works because the masked value can only be 0
            // or the flag value itself, which is positive.
            if ((TypeId & TradeBotIndicatorTypeSell) > 0)
            {
                sb.Append("Sell");
            }
            // Bit 4 is tested on its own, so a TypeId of 16 reaches here with an empty builder.
            if ((TypeId & TradeBotIndicatorTypeBuy) > 0)
            {
                // A comma is added only when Sell was already appended, detected by a non-empty
                // builder. For example, TypeId 17 appends Sell and then ,Buy, while 16 appends
                // only Buy.
                sb.Append(sb.Length > 0 ? ",Buy" : "Buy");
            }
            // With neither bit set, both branches are skipped and the empty builder yields an
            // empty string rather than null.
            return sb.ToString();
        }
    }
}

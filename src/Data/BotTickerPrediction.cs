using MelriVel.Services;

namespace MelriVel.Data
{
	public class BotTickerPrediction
	{
		protected const string TABLE_NAME = "BotTickerPrediction";
		
		public long     Id { get; set; }
		public long     BotId { get; set; }
		public string   Symbol { get; set; } = string.Empty;
		public long     OpenTimeTicks { get; set; }
		public decimal  Prediction { get; set; }
		public decimal  Current { get; set; }
		public decimal  Actual { get; set; }
		public decimal  Change { get; set; }
		public long     Signal { get; set; }

		public DateTime GetOpenTime()
		{
			// The ticks are read with DateTimeKind.Unspecified, so any UTC meaning depends on how
			// OpenTimeTicks was written.
			return new DateTime( OpenTimeTicks );
		}

		public static void Init( string connectionString )
		{
			MelriVelage.EnityStoreCallBackResult<BotTickerPrediction>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), 
				collection => 
				{
					collection.Init();
					
					// Create index for efficient queries by Symbol, BotId, and OpenTimeTicks
					collection.EnsureIndex( $"CREATE INDEX IF NOT EXISTS idx_BotTickerPrediction_symbol ON {TABLE_NAME}( Symbol, BotId, OpenTimeTicks )" );
					
					// The returned record is a placeholder with Id 0. Setup happens through Init
					// and the index.
					return new BotTickerPrediction { Id = 0 };
				});
		}

		public static bool Save( BotTickerPrediction rec, string connectionString )
		{
			return MelriVelage.EnitySave( rec, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy() );
		}

		public static bool SaveAll( List<BotTickerPrediction> recs, string connectionString )
		{
			return MelriVelage.EnitySaveAll( recs, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy() );
		}

		/// <summary>
		/// Load all bot ticker predictions.
		/// </summary>
		public static List<BotTickerPrediction> GetAll( string connectionString )
		{
			return MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection => collection.Query( $"ORDER BY BotId, OpenTimeTicks" ) );
		}

		/// <summary>
		/// Insert all predictions in bulk inside a single transaction. Much faster than many Save() calls.
		/// </summary>
		public static bool InsertBulk( List<BotTickerPrediction> records, string connectionString )
		{
			// The final argument is passed as false. Its meaning is set inside MelriVelage.
			return MelriVelage.EnityInsertBulk( records, TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(), false );
		}

		/// <summary>
		/// Back-fills the Actual value of the most recent unsettled prediction of each bot
		/// for the given symbol.
		///
		/// Only rows where Actual = 0 are updated (i.e. prediction was saved but no
		/// close price was available yet when the tick was processed).
		///
		/// Returns the number of rows updated.
		/// </summary>
		public static int FixPastPredictionActuals( string symbol, decimal value, string connectionString )
		{
			int fixedCount = 0;

			var all = MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>(
				TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection => collection.Query(
					$"WHERE Symbol = @Symbol ORDER BY OpenTimeTicks DESC",
					new Dictionary<string, object> { { "Symbol", symbol } } ) );

			if (all != null)
			{
				// select on result set, updating each swing trade bot's most recent prediction
				var modifiedBots = new Dictionary<long, bool>();
				foreach (var p in all)
				{
					// Rows arrive newest first, so the first row seen per bot is its latest
					// prediction. If that row already has a nonzero Actual, the bot is marked only
					// when a later, older row qualifies, which means an older open row can still
					// be filled. An Actual of exactly 0 is treated as unsettled, so a real close
					// of 0 would be filled again.
					if (p != null && !modifiedBots.ContainsKey(p.BotId) && p.Actual == 0m)
					{
						p.Actual = value;
						Save(p, connectionString);
						// Recording the bot stops further rows for it, giving at most one update
						// per bot per call.
						modifiedBots.Add(p.BotId, true);
						fixedCount++;
					}
				}
			}

			return fixedCount;
		}

		/// <summary>
		/// Loads all BotTickerPrediction records for the given symbol and BotId, ordered by
		/// OpenTimeTicks ascending.
		/// </summary>
		public static List<BotTickerPrediction> FindAllForBot(string symbol_code, long botId, string connectionString)
		{
			return MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>(
				TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection => collection.Query(
					$"WHERE Symbol = @Symbol AND BotId = @BotId ORDER BY OpenTimeTicks ASC",
					new Dictionary<string, object> { { "Symbol", symbol_code }, { "BotId", botId } },
					rdr => collection.FromDataReader( rdr ) ) );
		}

		/// <summary>
		/// Back-fills the Actual value of the most recent unsettled prediction of each bot,
		/// processing multiple symbols in one pass.
		/// Much faster than calling FixPastPredictionActuals() separately for each symbol.
		///
		/// symbolValues: dictionary mapping symbol -> latest Close value
		///
		/// Returns the total number of rows updated.
		/// </summary>
		public static int FixPastPredictionActualsBatch( Dictionary<string, decimal> symbolValues, string connectionString )
		{
			int fixedCount = 0;

			var all = MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>(
				TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection => collection.Query(
					$"WHERE Actual = 0 ORDER BY OpenTimeTicks DESC" ) );

			if (all != null)
			{
				// parse predictions, setting the most recent settled ones for each swing bot
				var modifiedBots = new Dictionary<string, Dictionary<long, bool>>();

				foreach (var p in all)
				{
					// Symbols without a supplied close are skipped and their open rows stay
					// untouched.
					if (p != null && symbolValues.ContainsKey( p.Symbol ))
					{
						if (!modifiedBots.ContainsKey( p.Symbol ))
							modifiedBots[p.Symbol] = new Dictionary<long, bool>();

						// Tracking is keyed by symbol and then bot, so a bot with open predictions
						// on two symbols gets one update for each. For example, two symbols across
						// three bots can give up to six updates.
						if (!modifiedBots[p.Symbol].ContainsKey( p.BotId ))
						{
							p.Actual = symbolValues[p.Symbol];
							// Each row is saved separately and the result is ignored, so a failed
							// save still counts toward the returned total.
							Save( p, connectionString );
							modifiedBots[p.Symbol].Add( p.BotId, true );
							fixedCount++;
						}
					}
				}
			}

			return fixedCount;
		}

		/// <summary>
		/// Loads all BotTickerPrediction records for the given BotId grouped by Symbol, ordered by
		/// OpenTimeTicks ascending within each group.
		/// </summary>
		public static Dictionary<string, List<BotTickerPrediction>> FindAllForBotGrouped(long botId, string connectionString)
		{
			var all = MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>(
				TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection => collection.Query(
					$"WHERE BotId = @BotId ORDER BY OpenTimeTicks ASC",
					new Dictionary<string, object> { { "BotId", botId } },
					rdr => collection.FromDataReader( rdr ) ) );

			// A null load becomes an empty dictionary, so callers never need to check for null.
			if (all == null)
			 	return new Dictionary<string, List<BotTickerPrediction>>();

			// group all results by symbol code
			return all
				.GroupBy( p => p.Symbol )
				.ToDictionary( g => g.Key, g => g.ToList() );
		}

		public static void Clear( string connectionString )
		{
			MelriVelage.EnityStoreCallBackListResult<BotTickerPrediction>( TABLE_NAME, connectionString, MelriVelage.GetDefaultPolicy(),
				collection =>
				{
					collection.DeleteAll();
					return new List<BotTickerPrediction>();
				});
		}
	}
}

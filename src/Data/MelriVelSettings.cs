/*
 * Holds the application's user, market, data-source and trading settings as one row whose Id is
 * 57. Register hashes the password through SecurityHashing when no salt exists yet and then calls
 * Save. Save sets up the table and inserts on first use, detected by Id not being 57, and saves
 * over the existing row after that. Get reads that same row back.
 */
using MelriVel.Services;

namespace MelriVel.Data
{
	public class MelriVelSettings
	{
		#region Const
		protected const string TABLE_NAME = "MelriVelSettings";
		/// <summary>
		/// Exposes the table name to other code in the assembly.
		/// </summary>
		internal static string TableName => TABLE_NAME;
		#endregion

		public MelriVelSettings()
		{
			// A new instance starts stopped, with interval 1, run period 0 and every text field
			// empty instead of null.
			this.CurrentTradingMode = TradingMode.Stopped.ToString();
			this.CurrentTradingInterval = 1;
			this.CurrentTradingRunPeriod = 0;
			this.Market = string.Empty;
			this.MarketWallet = string.Empty;
			this.MarketAPI = string.Empty;
			this.MarketAPISec = string.Empty;
			this.UserNicName = string.Empty;
			this.UserPassword = string.Empty;
			this.UserEmail = string.Empty;
			this.UserUID = string.Empty;
			this.UserRegisteredOn = string.Empty;
			this.UserVerifiedOn = string.Empty;
			this.UserTOCAccepted = string.Empty;
			this.UserPasswordSalt = string.Empty;
			this.PreferredMathProcessor = string.Empty;
			this.PreferredTheme = string.Empty;
			this.DataAPI = string.Empty;
			this.DataAPISec = string.Empty;
		}

		public long Id { get; set; }

		public string? UserNicName { get; set; }
		public string? UserEmail { get; set; }
		public string? UserUID { get; set; }
		public string? UserRegisteredOn { get; set; }
		public string? UserVerifiedOn { get; set; }
		public string? UserTOCAccepted { get; set; }
		public string? UserPassword { get; set; }
		public string? UserPasswordSalt { get; set; }

		public string? Market { get; set; }
		public string? MarketWallet { get; set; }

		public string? MarketAPI { get; set; }
		public string? MarketAPISec { get; set; }

		public string? CurrentTradingMode { get; set; }
		public long CurrentTradingInterval { get; set; }
		public long CurrentTradingRunPeriod { get; set; }

		public string? PreferredMathProcessor { get; set; }
		public string? PreferredTheme { get; set; }

		public string? DataAPI { get; set; }
		public string? DataAPISec { get; set; }

		private void PasscodeToHashcode()
		{
			SecurityHashing x = new();
			// SetPassword receives this object and its current UserPassword; its return value is
			// ignored.
			_ = x.SetPassword(this, this.UserPassword);
		}

		public bool ComparePasswords(string passWord)
		{
			return new SecurityHashing().ComparePasswords(this, passWord);
		}

		public static bool Register(MelriVelSettings settings, string connectionName)
		{
			// Hashing runs only while the salt is null or empty, so settings that already carry a
			// salt are saved unchanged.
			if (string.IsNullOrEmpty(settings.UserPasswordSalt))
			{
				settings.PasscodeToHashcode();
			}

			return Save(settings, connectionName);
		}

		public static bool Save(MelriVelSettings settings, string connectionName)
		{
			// Any Id other than 57, such as the 0 of a new instance, takes the first-save path:
			// set up the table, ensure the DataAPI columns and the Id index, then insert.
			if (settings.Id != 57)
			{
				_ = MelriVelage.EnityStoreCallBackResult<MelriVelSettings>(
					TABLE_NAME,
					connectionName,
					MelriVelage.GetDefaultPolicy(),
					col =>
					{
						col.Init();
						MelriVelage.EnsureColumnExists(TABLE_NAME, "DataAPI", "TEXT", "''", connectionName);
						MelriVelage.EnsureColumnExists(TABLE_NAME, "DataAPISec", "TEXT", "''", connectionName);
						col.EnsureIndex("CREATE INDEX IF NOT EXISTS idx_MelriVelSettings_Id ON MelriVelSettings( Id )");
						return settings;
					});
				// The caller's object gets Id 57, so later calls take the EnitySave path. The
				// insert is counted as successful for any result of zero or more.
				settings.Id = 57;
				return MelriVelage.EnityInsert(
					item: settings,
					tableName: TABLE_NAME,
					connectionString: connectionName,
					policy: MelriVelage.GetDefaultPolicy(),
					@override: false
				) >= 0;
			}
			return MelriVelage.EnitySave(
				item: settings,
				tableName: MelriVelSettings.TableName,
				connectionString: connectionName,
				policy: MelriVelage.GetDefaultPolicy()
				);
		}
		public static MelriVelSettings Get(string connectionName)
		{
			return MelriVelage.EnityStoreCallBackResult<MelriVelSettings>(
				tableName: MelriVelSettings.TableName,
				connectionString: connectionName,
				policy: MelriVelage.GetDefaultPolicy(),
				call: col =>
				{
					// Returns whatever the store finds for Id 57. This method runs no table setup
					// of its own.
					return col.FindById(57);
				}
			);
		}

		/// <summary>
		/// The constructor stores these names as text in CurrentTradingMode, starting with Stopped.
		/// </summary>
		public enum TradingMode
		{
			Stopped,
			TradingSimulated,
			Trading,
			Backtesting
		}
	}
}

// Stand-in for the brokers and exchanges the market connections call (Alpaca, E*TRADE, the crypto exchange
// REST API), served on loopback for local runs and tests. Routes: see README.md and the files they live in.
var builder = WebApplication.CreateBuilder(args);
// Without --urls the server listens on 127.0.0.1:5090 only.
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5090");
// Property names go out exactly as written in the anonymous objects (is_open, QuoteResponse, serverTime).
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = null);
var app = builder.Build();
Alpaca.Map(app);
ETrade.Map(app);
Exchange.Map(app);
app.Run();

using MelriVel.Data;
using ILGPU.Runtime;
using Microsoft.ML;
using Microsoft.ML.Data;
using Microsoft.ML.Trainers;
using Microsoft.ML.Trainers.FastTree;
using Microsoft.ML.Trainers.LightGbm;
using System.Linq.Expressions;

namespace MelriVel.Services
{
  public partial class CalculusService
  {
    // Weights a sell by the first change point that signals up while the price change is negative.
    // The earlier this change point appears, the stronger the weight is reduced.
    protected float EvaluateChangePointSell(int minDecisionRounds, IEnumerable<(ChangePointPrediction prediction, SymbolHistory history)> both)
    {
      // The first entry that passes the check below decides the result. If none passes, including
      // when the sequence is empty, the weight stays at 1 (no reduction). "both" is counted and
      // indexed on every pass, so a lazy sequence is re-enumerated each time.
      float factor = 1f;
      for (int i = 0; i < both.Count(); i++)
      {
        var entry = both.ElementAt(i);
        // An entry counts only if it has at least four prediction values and the first one is
        // positive. Entries that fail this check are skipped rather than ending the search.
        if (entry.prediction.Prediction != null && entry.prediction.Prediction.Length >= 4 && entry.prediction.Prediction[0] > 0d)
        {
          float change = (float)entry.history.priceChangePercent;
          // A zero, positive or NaN price change at the first signalling entry stops the search
          // and leaves the weight at 1.
          if (!(change < 0f))
          {
            break;
          }
          // The earlier the signal appears, the smaller the weight: 0.5 for positions 0 and 1, and
          // 0.7 up to half of minDecisionRounds (integer division, so 7 gives 3). Later positions
          // get 0.8.
          if (i < 2)
          {
            factor = 0.5f;
          }
          else if (i <= minDecisionRounds / 2)
          {
            factor = 0.7f;
          }
          else
          {
            factor = 0.8f;
          }
          // Scales the weight by the size of the drop, limited to the range 0.5 to 2. Example:
          // position 0 with a change of -10 gives 0.5 * 0.9 = 0.45. Any drop of -50 or worse
          // scales by 0.5.
          factor *= Math.Clamp(1f + change / 100f, 0.5f, 2f);
          break;
        }
      }
      return factor;
    }

    internal int StackModelTrainCount { get; private set; }

    public void ClearStackModelCache() => stackModelCache.Clear();

    // Fits the base learner selected by "which" (fasttree, lightgbm or sdca)
    // behind a min-max normalization of the features.
    private Microsoft.ML.ITransformer FitBaseRegressor(MLContext ml, IDataView trainView, int trainCount, string which)
    {
      // Uses the same normalization and trainer settings as the matching Calc_ methods, so a base
      // model behaves like its standalone counterpart.
      var normalize = ml.Transforms.NormalizeMinMax("Features");
      IEstimator<ITransformer> pipeline;
      // The name must match exactly and is case-sensitive. Any other value throws
      // ArgumentException.
      switch (which)
      {
        case "fasttree":
          pipeline = normalize.Append(ml.Regression.Trainers.FastTree(
              labelColumnName: "Label", featureColumnName: "Features",
              numberOfLeaves: 20, numberOfTrees: ADX_WINDOW_SIZE,
              minimumExampleCountPerLeaf: Math.Max(1, trainCount / 50),
              learningRate: 0.2));
          break;
        case "lightgbm":
          pipeline = normalize.Append(ml.Regression.Trainers.LightGbm(
              labelColumnName: "Label", featureColumnName: "Features",
              numberOfLeaves: 20,
              minimumExampleCountPerLeaf: Math.Max(1, trainCount / 50),
              learningRate: null,
              numberOfIterations: ADX_WINDOW_SIZE));
          break;
        case "sdca":
          pipeline = normalize.Append(ml.Regression.Trainers.Sdca(
              labelColumnName: "Label", featureColumnName: "Features",
              maximumNumberOfIterations: ADX_WINDOW_SIZE));
          break;
        default:
          throw new ArgumentException("Unknown base learner " + which);
      }
      return pipeline.Fit(trainView);
    }

    // -------------------------------------------------------------------------------
    // FastTree — boosting trees
    // -------------------------------------------------------------------------------
    public float Calc_FastTreePrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
    {
      var data = new List<FastTreeTrainingDataPoint>();   // Time series…

      // Each row is paired with the next row's price, so n history entries give n - 1 training
      // points. The last entry is used only as the prediction input.
      for (int i = 0; i < history.Count - 1; i++)
      {
        var point = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
        // Jump to i+1 to predict next trade price
        point.Label = (float)history[i + 1].lastPrice;
        data.Add(point);
      }

      var seriesData = ml.Data.LoadFromEnumerable(data);

      // The minimum leaf size grows with the data size: 500 points give 10, and fewer than 100
      // points give 1.
      var pipeline = ml.Transforms.NormalizeMinMax("Features")                         // normalize
       .Append(ml.Regression.Trainers.FastTree(
             labelColumnName: "Label",
             featureColumnName: "Features",
             numberOfLeaves: 20,
             numberOfTrees: ADX_WINDOW_SIZE,
             minimumExampleCountPerLeaf: Math.Max(1, data.Count / 50),
             learningRate: 0.2
       ));

      var model = pipeline.Fit(seriesData);

      // The engine is built for this call only and is not reused outside it.
      var forecastEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(model);
      // IMPORTANT: use SAME feature order/meaning as training
      var input = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
      FastTreeRegressionPrediction forecast = forecastEngine.Predict(input);
      // Clamp against current price to avoid extreme deviation..
      float currentPrice = (float)history.Last().lastPrice;
      // Keeps the forecast between half and double the last price. Example: a last price of 100
      // limits the result to 50..200, so a raw score of 260 becomes 200. Math.Clamp throws if the
      // last price is negative, because the lower bound would then be above the upper one.
      return Math.Clamp(forecast.Score, currentPrice * 0.5f, currentPrice * 2f);
    }

    public BotTickerPrediction GetML_FastTreePrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      // The minDecisionRounds argument grows with the history length but never drops below 3.
      // Example: 48 entries give 3, and 240 give 10.
      float prediction = Calc_FastTreePrediction(ml, Math.Max(3, history.Count / 24), history);
      // With a single history entry, both times are the same, so timeRange is 0 and the prediction
      // carries the last open time.
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      // OpenTimeTicks is projected one interval past the last entry. Example: open times 1000 and
      // 1060 give 1120.
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }

    // -------------------------------------------------------------------------------
    // FastTreeTweedie — non‑linear trees, best for heavy tails
    // -------------------------------------------------------------------------------
    public float Calc_FastTreeTweediePrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
    {
      var data = new List<FastTreeTrainingDataPoint>();   // Time series…

      for (int i = 0; i < history.Count - 1; i++)
      {
        var point = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
        // Jump to i+1 to predict next trade price
        point.Label = (float)history[i + 1].lastPrice;
        data.Add(point);
      }

      var seriesData = ml.Data.LoadFromEnumerable(data);

      // Same setup as FastTree, but uses the Tweedie loss so the trainer can handle skewed price
      // labels.
      var pipeline = ml.Transforms.NormalizeMinMax("Features")                         // normalize
       .Append(ml.Regression.Trainers.FastTreeTweedie(
             labelColumnName: "Label",
             featureColumnName: "Features",
             numberOfLeaves: 20,
             numberOfTrees: ADX_WINDOW_SIZE,
             minimumExampleCountPerLeaf: Math.Max(1, data.Count / 50),
             learningRate: 0.2
       ));

      var model = pipeline.Fit(seriesData);

      var forecastEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(model);
      // IMPORTANT: use SAME feature order/meaning as training
      var input = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
      FastTreeRegressionPrediction forecast = forecastEngine.Predict(input);
      // Clamp against current price to avoid extreme deviation..
      float currentPrice = (float)history.Last().lastPrice;
      return Math.Clamp(forecast.Score, currentPrice * 0.5f, currentPrice * 2f);
    }

    public BotTickerPrediction GetML_FastTreeTweediePrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      float prediction = Calc_FastTreeTweediePrediction(ml, Math.Max(3, history.Count / 24), history);
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }

    // -------------------------------------------------------------------------------
    // FastForest — bagging trees, alternative to boosting
    // -------------------------------------------------------------------------------
    public float Calc_FastForestPrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
    {
      var data = new List<FastTreeTrainingDataPoint>();   // Time series…

      for (int i = 0; i < history.Count - 1; i++)
      {
        var point = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
        // Jump to i+1 to predict next trade price
        point.Label = (float)history[i + 1].lastPrice;
        data.Add(point);
      }

      var seriesData = ml.Data.LoadFromEnumerable(data);

      // FastForest averages independent trees, so it takes no learning rate.
      var pipeline = ml.Transforms.NormalizeMinMax("Features")                         // Normalize
       .Append(ml.Regression.Trainers.FastForest(
             labelColumnName: "Label",
             featureColumnName: "Features",
             numberOfLeaves: 20,
             numberOfTrees: ADX_WINDOW_SIZE,
             minimumExampleCountPerLeaf: Math.Max(1, data.Count / 50)
       ));

      var model = pipeline.Fit(seriesData);

      var forecastEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(model);
      // IMPORTANT: use SAME feature order/meaning as training
      var input = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
      FastTreeRegressionPrediction forecast = forecastEngine.Predict(input);
      // Clamp against current price to avoid extreme deviation..
      float currentPrice = (float)history.Last().lastPrice;
      return Math.Clamp(forecast.Score, currentPrice * 0.5f, currentPrice * 2f);
    }

    public BotTickerPrediction GetML_FastForestPrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      float prediction = Calc_FastForestPrediction(ml, Math.Max(3, history.Count / 24), history);
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }

    // -------------------------------------------------------------------------------
    // LightGBM Regressor — fast boosting tree
    // -------------------------------------------------------------------------------
    public float Calc_LightGbmPrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
    {
      var data = new List<FastTreeTrainingDataPoint>();   // Time series…

      for (int i = 0; i < history.Count - 1; i++)
      {
        var point = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
        // Jump to i+1 to predict next trade price
        point.Label = (float)history[i + 1].lastPrice;
        data.Add(point);
      }

      var seriesData = ml.Data.LoadFromEnumerable(data);

      // Unlike the FastTree variants, the number of trees here is set through numberOfIterations.
      var pipeline = ml.Transforms.NormalizeMinMax("Features")                         // Normalize
       .Append(ml.Regression.Trainers.LightGbm(
             labelColumnName: "Label",
             featureColumnName: "Features",
             numberOfLeaves: 20,
             minimumExampleCountPerLeaf: Math.Max(1, data.Count / 50),
             learningRate: null,
             numberOfIterations: ADX_WINDOW_SIZE
             ));

      var model = pipeline.Fit(seriesData);

      var forecastEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(model);
      // IMPORTANT: use SAME feature order/meaning as training
      var input = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
      FastTreeRegressionPrediction forecast = forecastEngine.Predict(input);
      // Clamp against current price to avoid extreme deviation..
      float currentPrice = (float)history.Last().lastPrice;
      return Math.Clamp(forecast.Score, currentPrice * 0.5f, currentPrice * 2f);
    }

    public BotTickerPrediction GetML_LightGbmPrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      float prediction = Calc_LightGbmPrediction(ml, Math.Max(3, history.Count / 24), history);
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }

    // -------------------------------------------------------------------------------
    // SDCA Regressor — linear baseline, ultra‑fast
    // -------------------------------------------------------------------------------
    public float Calc_SdcaPrediction(MLContext ml, int minDecisionRounds, List<SymbolHistory> history)
    {
      var data = new List<FastTreeTrainingDataPoint>();   // Time series…

      for (int i = 0; i < history.Count - 1; i++)
      {
        var point = FastTreeTrainingDataPoint.FromTradeHistory(history[i]);
        // Jump to i+1 to predict next trade price
        point.Label = (float)history[i + 1].lastPrice;
        data.Add(point);
      }

      var seriesData = ml.Data.LoadFromEnumerable(data);

      // SDCA fits a linear model. Only its iteration limit follows ADX_WINDOW_SIZE, and no leaf
      // settings apply.
      var pipeline = ml.Transforms.NormalizeMinMax("Features")
       .Append(ml.Regression.Trainers.Sdca(
             labelColumnName: "Label",
             featureColumnName: "Features",
             maximumNumberOfIterations: ADX_WINDOW_SIZE
       ));

      var model = pipeline.Fit(seriesData);

      var forecastEngine = ml.Model.CreatePredictionEngine<FastTreeTrainingDataPoint, FastTreeRegressionPrediction>(model);
      // IMPORTANT: use SAME feature order/meaning as training
      var input = FastTreeTrainingDataPoint.FromTradeHistory(history.Last());
      FastTreeRegressionPrediction forecast = forecastEngine.Predict(input);
      // Clamp against current price to avoid extreme deviation..
      float currentPrice = (float)history.Last().lastPrice;
      return Math.Clamp(forecast.Score, currentPrice * 0.5f, currentPrice * 2f);
    }

    public BotTickerPrediction GetML_SdcaPrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      float prediction = Calc_SdcaPrediction(ml, Math.Max(3, history.Count / 24), history);
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }

    // -------------------------------------------------------------------------------
    // GAM Classifier
    // -------------------------------------------------------------------------------
    public BotTickerPrediction GetML_GamClassifierPrediction(MLContext ml, Accelerator accel, string symbol, List<SymbolHistory> history, long iteration)
    {
      // Calc_GamClassifierPrediction is defined elsewhere in this class and receives the same
      // arguments as the other Calc_ methods.
      float prediction = Calc_GamClassifierPrediction(ml, Math.Max(3, history.Count / 24), history);
      var times = history.TakeLast(2).Select(d => d.openTime).ToList();
      float lastPrice = (float)history.Last().lastPrice;

      // add known future timerange?
      // e.g. based on last to data time range, how long will it roughly be until a next entry is
      // available? Assume next prediction should be valid until..?
      var timeRange = times.Last() - times.First();
      return new BotTickerPrediction
      {
        Prediction = (decimal)prediction,
        Symbol = symbol,
        OpenTimeTicks = times.Last() + timeRange,
        Current = (decimal)lastPrice,
        Id = 0  // nothing in the db yet, so -> not known yet
      };
    }
  }
}

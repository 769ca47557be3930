// Stand-in for the Serilog.Enrichers.Sensitive package, which this registry does not serve: an
// enricher that masks sensitive text in every log event's string property values.
using System.Text.RegularExpressions;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Enrichers.Sensitive;
using Serilog.Events;

namespace Serilog.Enrichers.Sensitive
{
    /// <summary>Where masking applies: Globally masks every event.</summary>
    public enum MaskingMode
    {
        Globally,
    }

    /// <summary>Finds sensitive text and replaces it with the mask.</summary>
    public interface IMaskingOperator
    {
        string Mask(string input, string maskValue);
    }

    /// <summary>Masks every match of a regular expression.</summary>
    public abstract class RegexMaskingOperator : IMaskingOperator
    {
        private readonly Regex _regex;

        protected RegexMaskingOperator(string pattern, RegexOptions options)
        {
            _regex = new Regex(pattern, options);
        }

        public string Mask(string input, string maskValue) => _regex.Replace(input, maskValue);
    }

    public sealed class SensitiveDataEnricherOptions
    {
        public string MaskValue { get; set; } = "***";

        public MaskingMode Mode { get; set; } = MaskingMode.Globally;

        public List<IMaskingOperator> MaskingOperators { get; set; } = new();
    }

    /// <summary>Replaces, in each string property value, every operator's matches by MaskValue.</summary>
    public sealed class SensitiveDataEnricher : ILogEventEnricher
    {
        private readonly SensitiveDataEnricherOptions _options;

        public SensitiveDataEnricher(SensitiveDataEnricherOptions options) => _options = options;

        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            foreach (var property in logEvent.Properties.ToList())
            {
                if (property.Value is not ScalarValue { Value: string text }) continue;
                var masked = _options.MaskingOperators.Aggregate(text, (current, op) => op.Mask(current, _options.MaskValue));
                if (masked != text)
                    logEvent.AddOrUpdateProperty(new LogEventProperty(property.Key, new ScalarValue(masked)));
            }
        }
    }
}

namespace Serilog
{
    public static class SensitiveDataMaskingConfigurationExtensions
    {
        public static LoggerConfiguration WithSensitiveDataMasking(
            this LoggerEnrichmentConfiguration enrich,
            Action<SensitiveDataEnricherOptions> configure)
        {
            var options = new SensitiveDataEnricherOptions();
            configure(options);
            return enrich.With(new SensitiveDataEnricher(options));
        }
    }
}

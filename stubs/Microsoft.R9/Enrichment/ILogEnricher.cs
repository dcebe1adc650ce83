// Stand-in for Microsoft.R9.Extensions.Enrichment (R9): the contract of log enrichers, which add properties to every log record.
namespace Microsoft.R9.Extensions.Enrichment
{
    /// <summary>Collects the properties an enricher adds to a log record.</summary>
    public interface IEnrichmentPropertyBag
    {
        void Add(string key, object value);
    }

    /// <summary>Adds properties to each log record.</summary>
    public interface ILogEnricher
    {
        void Enrich(IEnrichmentPropertyBag enrichmentBag);
    }
}

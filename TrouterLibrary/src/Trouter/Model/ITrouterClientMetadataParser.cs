/*
 * Contract for reading client metadata from an incoming OWIN request.
 */
using Microsoft.Owin;

namespace TrouterLibrary.Trouter.Model
{
    public interface ITrouterClientMetadataParser
    {
        TrouterClientMetadata Parse(IOwinRequest request);
    }
}

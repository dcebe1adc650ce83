/*
 * Declares an asynchronous step that handles an OWIN request context.
 */
using System.Threading.Tasks;
using Microsoft.Owin;

namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    public interface IAnonymousSocketMiddlewareService
    {
        Task ProcessAsync(IOwinContext context);
    }
}

/*
 * Declares a factory whose Build method produces an IAnonymousSocket.
 */
namespace TrouterLibrary.Trouter.Services.AnonymousSocket
{
    public interface IAnonymousSocketFactory
    {
        IAnonymousSocket Build();
    }
}

/*
 * Middleware that writes its label into the OWIN environment under the PipelineLabel key and then
 * calls the next stage. Later stages can read that value, and any later labeler overwrites it.
 */
using Microsoft.Owin;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;

namespace Common.Owin
{
    public class PipelineLabelerMiddleware : OwinMiddleware
    {
        public static string ENVIRONMENT_KEY = "PipelineLabel";
        private readonly string _label;

        public PipelineLabelerMiddleware(OwinMiddleware next, string label) : base(next)
        {
            _label = label;
        }

        public override Task Invoke(IOwinContext context)
        {
            context.Environment[ENVIRONMENT_KEY] = _label;
            return Next.Invoke(context);
        }
    }
}

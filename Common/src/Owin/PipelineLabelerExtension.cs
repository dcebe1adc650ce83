/*
 * Adds pipeline-label extensions to IAppBuilder. Label inserts a PipelineLabelerMiddleware
 * carrying the given text at the current pipeline position.
 */
using Owin;

namespace Common.Owin
{
    public static class PipelineLabelerExtension
    {
        public static IAppBuilder DebugLabel(this IAppBuilder app, string label)
        {
            return app;
        }

        public static IAppBuilder Label(this IAppBuilder app, string label)
        {
            app.Use<PipelineLabelerMiddleware>(label);
            return app;
        }
    }
}

using System;

namespace CalneDex
{
    /// <summary>
    /// Serves toolpath requests with the main window's legacy generator (closed contours through
    /// GenerateSinglePart, open ones through GenerateOpenPart).
    /// </summary>
    public sealed class LegacyToolpathAdapter : IToolpathAdapter
    {
        private readonly Func<ToolpathRequest, CamPart> _generate;

        public LegacyToolpathAdapter(Func<ToolpathRequest, CamPart> generate)
        {
            _generate = generate ?? throw new ArgumentNullException(nameof(generate));
        }

        public CamPart Generate(ToolpathRequest request)
        {
            return request?.Entity == null ? null! : _generate(request);
        }
    }
}

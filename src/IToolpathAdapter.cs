/*
 * Contract that turns one ToolpathRequest into one CamPart.
 */
namespace CalneDex
{
    public interface IToolpathAdapter
    {
        CamPart Generate(ToolpathRequest request);
    }
}

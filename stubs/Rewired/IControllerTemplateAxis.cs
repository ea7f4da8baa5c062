// Stand-in for Rewired (input): an axis of a controller template.
namespace Rewired
{
    public interface IControllerTemplateAxis
    {
    }
}

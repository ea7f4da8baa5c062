// Stand-in for Rewired (input): a controller template.
namespace Rewired
{
    public interface IControllerTemplate
    {
    }
}

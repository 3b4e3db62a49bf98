/*
 * Defines a class holding only a private escape-character constant and an empty constructor.
 */
namespace Garvobex.Interoperability.Library.Dasap.Protocol.InteractiveLogger
{
  class VT100
  {
    private const string ESC = "\u001b";
    public VT100()
    {
            
    }
  }
}

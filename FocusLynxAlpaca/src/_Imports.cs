/*
 * An empty class deriving from ComponentBase that adds no members.
 */
namespace FocusLynx.Alpaca
{
    public class _Imports : Microsoft.AspNetCore.Components.ComponentBase
    {
    }
}

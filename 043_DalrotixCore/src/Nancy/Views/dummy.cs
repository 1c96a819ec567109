/*
 * Declares an empty class in the views namespace.
 */
namespace Dalrotix.Core.Nancy.Views
{
    class dummy
    {

    }
}

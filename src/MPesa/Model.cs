/*
 * Declares an internal class named Model with no members.
 */
namespace MPesa
{
   class Model
    {
    }
}

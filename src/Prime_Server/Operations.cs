/*
 * Declares an empty public class in the server namespace.
 */
namespace Prime_Server
{
    public class Operations
    {


    }
}

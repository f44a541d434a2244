/*
 * Declares an empty public class whose constructor does nothing.
 */
namespace AppResources
{
    public class MyClass
    {
        public MyClass()
        {
        }
    }
}

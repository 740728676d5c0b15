/*
 * Wraps any value in an object whose single field is data.
 */
namespace global.helper.Format
{
    public class Format_JSON<T>
    {
        public T data;

        public Format_JSON(T data)
        {
            this.data = data;
        }
    }
}

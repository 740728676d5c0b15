namespace global.helper.Api
{
    public class j<T> : global.helper.Format.Format_JSON<T>
    {
        public j(T data) : base(data)
        {
        }
    }
}

namespace Lleap.Simulator.Update.Library
{
    public class Result
    {
        public bool IsSuccessful { get; protected set; }
        public string Message { get; protected set; }

        public static Result Success()
        {
            return new Result { IsSuccessful = true };
        }

        public static Result Failure(string message)
        {
            return new Result { IsSuccessful = false, Message = message };
        }
    }

    /// <summary>
    /// A result that carries data, such as the service's answer to a refused upload.
    /// </summary>
    public class ObjectResult<T> : Result
    {
        public T Data { get; private set; }

        public static ObjectResult<T> Failure(string message, T data)
        {
            return new ObjectResult<T> { IsSuccessful = false, Message = message, Data = data };
        }
    }
}

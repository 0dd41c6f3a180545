/*
 * Generic reply containers that the WebSocket handlers serialize with JsonConvert, so each
 * property name becomes a JSON key exactly as written (error, result, result2 and so on, data).
 * The classes differ only in how many values they carry and where the error sits in the
 * constructor: the two- and three-value DataResult take it last, while the seventeen-value
 * DataResult and ReadESealResult take it first.
 */
namespace LocalWebSocketService
{
    /// <summary>只有错误信息的返回</summary>
    public class BaseResult<T>
    {
        /// <summary>
        /// Every handler shown here uses T = string, holding either ErrorCode.Ok's name on success
        /// or an error code with optional detail text.
        /// </summary>
        public BaseResult(T error) { this.error = error; }
        public T error { get; set; }
    }

    /// <summary>结果与错误信息</summary>
    public class DataResult<T1, T2>
    {
        /// <summary>
        /// Constructor order is result then error, the reverse of the seventeen-value form below.
        /// </summary>
        public DataResult(T1 result, T2 error) { this.result = result; this.error = error; }
        public T1 result { get; set; }
        public T2 error { get; set; }
    }

    /// <summary>
    /// Same as the two-value form with a second result; error is still the last constructor
    /// argument.
    /// </summary>
    public class DataResult<T1, T2, T3>
    {
        public DataResult(T1 result, T2 result2, T3 error) { this.result = result; this.result2 = result2; this.error = error; }
        public T1 result { get; set; }
        public T2 result2 { get; set; }
        public T3 error { get; set; }
    }

    /// <summary>印章信息：错误信息在前，其后依次为 GetSealInfo 的各项结果</summary>
    public class DataResult<T1, T2, T3, T4, T5, T6, T7, T8, T9, T10, T11, T12, T13, T14, T15, T16, T17>
    {
        public DataResult(T1 error, T2 result, T3 result2, T4 result3, T5 result4, T6 result5, T7 result6, T8 result7, T9 result8,
            T10 result9, T11 result10, T12 result11, T13 result12, T14 result13, T15 result14, T16 result15, T17 result16)
        {
            this.error = error; this.result = result; this.result2 = result2; this.result3 = result3; this.result4 = result4;
            this.result5 = result5; this.result6 = result6; this.result7 = result7; this.result8 = result8; this.result9 = result9;
            this.result10 = result10; this.result11 = result11; this.result12 = result12; this.result13 = result13;
            this.result14 = result14; this.result15 = result15; this.result16 = result16;
        }
        public T1 error { get; set; }
        public T2 result { get; set; }
        public T3 result2 { get; set; }
        public T4 result3 { get; set; }
        public T5 result4 { get; set; }
        public T6 result5 { get; set; }
        public T7 result6 { get; set; }
        public T8 result7 { get; set; }
        public T9 result8 { get; set; }
        public T10 result9 { get; set; }
        public T11 result10 { get; set; }
        public T12 result11 { get; set; }
        public T13 result12 { get; set; }
        public T14 result13 { get; set; }
        public T15 result14 { get; set; }
        public T16 result15 { get; set; }
        public T17 result16 { get; set; }
    }

    /// <summary>
    /// Error first, then result, then data; these three names are also the JSON keys.
    /// </summary>
    public class ReadESealResult<T1, T2, T3>
    {
        public ReadESealResult(T1 error, T2 result, T3 data) { this.error = error; this.result = result; this.data = data; }
        public T1 error { get; set; }
        public T2 result { get; set; }
        public T3 data { get; set; }
    }
}

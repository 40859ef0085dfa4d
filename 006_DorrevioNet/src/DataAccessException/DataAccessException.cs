using System;


namespace Dorrevio.Net.DataAccessException
{
    /// <summary>
    /// 最上層的DataAccessException。
    /// *，**資料庫連結發生拒絕。
    /// *，**資料庫連結發生例外。
    /// </summary>
    public abstract class DorrevioDataAccessException : System.SystemException
    {

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        public DorrevioDataAccessException()
            : base()
        {
            // The abstract base cannot be created directly, so each constructor only hands its
            // arguments on to SystemException for subclasses to use.
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        public DorrevioDataAccessException(string message)
            : base(message)
        {
            // The message passes through unchanged to the Message property that log and exception
            // output show.
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        /// <param name="ex">內部例外。</param>
        public DorrevioDataAccessException(string message, Exception ex)
            : base(message, ex)
        {
            // Keeping the inner exception preserves the original database error and its stack
            // trace under this wrapper.
            ;
        }

    }

    /// <summary>
    /// 繼承於DataAccessException。
    /// *，**物件尚未取出，但卻被參考使用。
    /// </summary>
    public class DorrevioNullObjectReferenceException : DorrevioDataAccessException
    {

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        public DorrevioNullObjectReferenceException()
            : base()
        {
            // This type derives from the abstract base, so a handler that catches
            // DorrevioDataAccessException also catches it.
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        public DorrevioNullObjectReferenceException(string message)
            : base(message)
        {
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        /// <param name="ex">內部例外。</param>
        public DorrevioNullObjectReferenceException(string message, Exception ex)
            : base(message, ex)
        {
            // Pass the underlying exception here so the cause is not lost when it is rethrown as
            // this type.
            ;
        }
    }

    /// <summary>
    /// 繼承於DataAccessException。
    /// *，**直接取參考值，發生錯誤。
    /// </summary>
    public class DorrevioDirectObjectReferenceException : DorrevioDataAccessException
    {

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        public DorrevioDirectObjectReferenceException()
            : base()
        {
            // This type and DorrevioNullObjectReferenceException share one base, so handlers can
            // tell them apart or catch both together.
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        public DorrevioDirectObjectReferenceException(string message)
            : base(message)
        {
            ;
        }

        /// <summary>
        /// DataAccessException的建構子之一。
        /// </summary>
        /// <param name="message">帶入訊息。輸出例外時顯示此訊息。</param>
        /// <param name="ex">內部例外。</param>
        public DorrevioDirectObjectReferenceException(string message, Exception ex)
            : base(message, ex)
        {
            // Message and inner exception go to the base unchanged, and this type adds no state of
            // its own.
            ;
        }
    }
}

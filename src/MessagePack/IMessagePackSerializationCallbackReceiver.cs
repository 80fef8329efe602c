namespace MessagePack
{
    /// <summary>
    /// When deserialize or serialize, does invoke callback.
    /// </summary>
    public interface IMessagePackSerializationCallbackReceiver
    {
        /// <summary>
        /// OnBeforeSerialize runs before writing; OnAfterDeserialize runs once members are
        /// populated.
        /// </summary>
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

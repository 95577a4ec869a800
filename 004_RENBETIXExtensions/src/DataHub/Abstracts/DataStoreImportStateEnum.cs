namespace RENBETIX.Extensions.DataHub.Abstracts
{
    /// <summary>
    /// Варианты состояний импорта данных
    /// </summary>
    public enum DataStoreImportStateEnum
    {
        /// <summary>
        /// Новый документ
        /// </summary>
        New = 0,
        /// <summary>
        /// Документ импортирован
        /// </summary>
        Imported = 1,
        /// <summary>
        /// Документ проверен, есть ошибки или предупреждения
        /// </summary>
        CheckedMissing = 2,
        /// <summary>
        /// Документ проигнорирован и не будет учитываться в иморте
        /// </summary>
        Ignored = 3
    }
}

namespace VKMusicDb
{
    /// <summary>Состояние аудиотрека о загрузке/кэшированиии.</summary>
    public enum SaveStates : int
    {
        /// <summary>Трэк удалён из списка сохранённых трэков.</summary>
        Preserved,
        /// <summary>Трэк находиться в списке сохранённых трэков.</summary>
        Saved,
        /// <summary>Ошибка.</summary>
        СacheError
    }
}

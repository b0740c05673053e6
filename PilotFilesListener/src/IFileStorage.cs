using System;
using Ascon.Pilot.DataModifier;

namespace PilotFilesListener
{
    /// <summary>
    /// Обеспечивает регистрацию и получение локальных путей к версиям файлов
    /// </summary>
    public interface IFileStorage : IFileStorageProvider
    {
        /// <summary>
        /// Регистрирует сохраненную на диск версию файла
        /// </summary>
        void Register(Guid id, string path);
    }
}

using System;

namespace OBRENEX.Services
{
    /// <summary>
    /// Outcome of one Google Drive backup; AutoBackupManager copies it into BackupEventArgs.
    /// </summary>
    public class BackupResult
    {
        public bool IsSuccess { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string GoogleDriveFileName { get; set; }
        public long BackupSizeBytes { get; set; }
        public string ErrorMessage { get; set; }
    }
}

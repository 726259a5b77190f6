/*
 * Holds a batch import's success and failure counts, error messages, an optional message and a
 * processing timestamp.
 */
using System;
using System.Collections.Generic;

namespace OBRENEX.Services
{
    public class BatchImportResult
    {
        public int SuccessCount { get; set; }
        public int FailureCount { get; set; }
        public List<string> Errors { get; set; } = new List<string>();
        public DateTime ProcessedDate { get; set; } = DateTime.Now;
        public string? Message { get; set; }
    }
}

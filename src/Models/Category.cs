using System;

namespace OBRENEX.Models
{
    /// <summary>
    /// Category record that holds an optional numeric user id as well as the user uuid.
    /// </summary>
    public class Category
    {
        public int Id { get; set; }
        public int? user_id { get; set; }
        public string user_uuid { get; set; }
        public string Name { get; set; }
        public string Status { get; set; }
        public bool IsActive { get; set; }
        public DateTime CreatedDate { get; set; }
    }
}

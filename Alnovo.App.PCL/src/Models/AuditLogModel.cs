/*
 * Holds one audit log message as a single text property.
 */
namespace Alnovo.App.PCL.Models
{
    public class AuditLogModel
    {
        public string Message { get; set; }
    }
}

// Stand-in for Renlaza.Common.Entities (the maker's common library): the records its rules hand out.
namespace Renlaza.Common.Entities
{
    using System;

    public class AFSHighAvailability
    {
        public int id { get; set; }
        public string ip { get; set; }
        public string port { get; set; }
        public string url { get; set; }
        public int isPrimary { get; set; }
        public int priority { get; set; }
    }

    public class AFSHighAvailabilityQueuedFile
    {
        public int Id { get; set; }
        public int SourceServerId { get; set; }
        public string NotificationMessage { get; set; }
        public DateTime RegistrationDate { get; set; }
    }

    public class SettingInfo
    {
        public int Id { get; set; }
        public string Value { get; set; }
    }

    public class AFSFileInfo
    {
        public int? Id { get; set; }
        public string Guid { get; set; }
        public string Name { get; set; }
        public int FullPath { get; set; }
        public int? views { get; set; }
        public int ItemId { get; set; }
        public int ItemType { get; set; }
    }
}

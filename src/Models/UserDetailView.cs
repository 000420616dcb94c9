/*
 * User profile shape that combines identity fields, role ids alongside role views, crew
 * memberships with an optional default crew, and compliance values. ComplianceReasonCodeId,
 * OverallCompliance and DefaultCrewId are nullable, so absent values stay null rather than 0.
 */
using System;
using System.Collections.Generic;

namespace DalvaNex.Client.Models
{
    public class UserDetailView
    {
        public string PrisaRaUsername { get; set; }
        public DateTime LastUpdated { get; set; }
        public List<int> RoleIds { get; set; }
        public List<RoleView> Roles { get; set; }
        public bool CanLogin { get; set; }
        public string EmployeeId { get; set; }
        public int? ComplianceReasonCodeId { get; set; }
        public bool CriticalCompliance { get; set; }
        public decimal? OverallCompliance { get; set; }
        public int? DefaultCrewId { get; set; }
        public List<UserCrewView> Crews { get; set; }
        public int UserId { get; set; }
        public string Fullname { get; set; }
        public string Email { get; set; }
        public int StatusTypeId { get; set; }
        public string ExternalId { get; set; }
    }
}

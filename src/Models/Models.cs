/*
 * Property-only data classes for accounts, settings, password reset and change, ticket lists,
 * details, replies, files, updates and lookups. Five of them (TreeViewMyView, tv_group_list,
 * tv_user_list_tree, TicketSummaryAdmin and Brand) subclass admin shapes without adding members,
 * which gives each same-shaped type its own name in this namespace.
 */
using bralenia.Areas.Admin.Data;

namespace bralenia.Models
{
    /// <summary>
    /// Puts Password in the same row as the account flags and the Pagination and Sorting
    /// preferences.
    /// </summary>
    public class UserDetail
    {
        public int row_id { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string Password { get; set; }
        public int role_id { get; set; }
        public bool IsEmailVerified { get; set; }
        public bool ChangePassword { get; set; }
        public bool IsActive { get; set; }
        public int Pagination { get; set; }
        public int brand_id { get; set; }
        public string Sorting { get; set; }
    }

    public class UserResetCode
    {
        public string user_id { get; set; }
        public string ResetPasswordCode { get; set; }
    }

    /// <summary>
    /// Carries no user_id; UserResetCode is the type here that pairs a reset code with a user_id.
    /// </summary>
    public class ResetPasswordModel
    {
        public string NewPassword { get; set; }
        public string ResetCode { get; set; }
    }

    public class ChangePasswordModel
    {
        public string user_id { get; set; }
        public string OldPassword { get; set; }
        public string NewPassword { get; set; }
    }

    public class UserSettingsModel
    {
        /// <summary>
        /// pagination is a string here but an int in UserDetail and DashboardInfo, so a value
        /// moving between them must be parsed or formatted.
        /// </summary>
        public string pagination { get; set; }
        public string sorting { get; set; }
    }

    public class TreeViewMyView : TreeViewNode
    {
    }

    public class tv_group_list : group_list
    {
    }

    public class tv_user_list_tree : user_list_tree
    {
    }

    /// <summary>
    /// Holds group and user lists in assigned and created variants, each in the admin tree shapes.
    /// </summary>
    public class TicketView
    {
        public System.Collections.Generic.List<tv_group_list> grouplist_assigned { get; set; }
        public System.Collections.Generic.List<tv_group_list> grouplist_created { get; set; }
        public System.Collections.Generic.List<tv_user_list_tree> userlist_assigned { get; set; }
        public System.Collections.Generic.List<tv_user_list_tree> userlist_created { get; set; }
    }

    public class TicketSummary
    {
        public int status_id { get; set; }
        public string type { get; set; }
        public int count { get; set; }
    }

    public class TicketSummaryAdmin : TicketSummary
    {
    }

    /// <summary>
    /// Holds requester and assignee both as ids and as display names, and status both as status_id
    /// and status_name; created is text, not a date.
    /// </summary>
    public class AllTicket
    {
        public int ticket_id { get; set; }
        public string subject { get; set; }
        public string requester { get; set; }
        public string requester_name { get; set; }
        public string assignee { get; set; }
        public string assignee_name { get; set; }
        public int status_id { get; set; }
        public string status_name { get; set; }
        public string priority_name { get; set; }
        public string brand_name { get; set; }
        public string group_name { get; set; }
        public string created { get; set; }
    }

    public class DashboardInfo
    {
        public string user_name { get; set; }
        public int pagination { get; set; }
        public string Sorting { get; set; }
    }

    /// <summary>
    /// Adds priority and brand ids next to the inherited priority_name and brand_name, and keeps
    /// ccs as a single string.
    /// </summary>
    public class TicketMain : AllTicket
    {
        public int priority { get; set; }
        public int brand_id { get; set; }
        public string ccs { get; set; }
    }

    public class TicketDetail
    {
        public int reply_id { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string comment { get; set; }
        public string created { get; set; }
    }

    /// <summary>
    /// is_internalreply is an int flag, not a bool.
    /// </summary>
    public class TicketReply : TicketDetail
    {
        public int is_internalreply { get; set; }
        public string status_name { get; set; }
    }

    /// <summary>
    /// Adds reply_id, the same name TicketDetail uses, to the file name and unique id inherited
    /// from files.
    /// </summary>
    public class TicketFiles : files
    {
        public int reply_id { get; set; }
    }

    public class files
    {
        public string filename { get; set; }
        public string fileuniqueid { get; set; }
    }

    /// <summary>
    /// Every field except ticket_id is a string, last_status included; Requester, CCS, Group and
    /// Assignee are PascalCase, beside lower-case requester_name and assignee_name.
    /// </summary>
    public class TicketUpdateData
    {
        public int ticket_id { get; set; }
        public string last_status { get; set; }
        public string Requester { get; set; }
        public string CCS { get; set; }
        public string Group { get; set; }
        public string Assignee { get; set; }
        public string requester_name { get; set; }
        public string assignee_name { get; set; }
    }

    public class Assignee
    {
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string group_name { get; set; }
    }

    public class Priority
    {
        public int priority_id { get; set; }
        public string priority_name { get; set; }
    }

    public class Brand : brand_list
    {
    }

    /// <summary>
    /// A status id and name pair, the same two fields AllTicket carries for a ticket's status.
    /// </summary>
    public class Buttons
    {
        public int status_id { get; set; }
        public string status_name { get; set; }
    }
}

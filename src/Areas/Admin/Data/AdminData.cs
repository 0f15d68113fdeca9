/*
 * Property-only data shapes for the admin area: tree nodes, group and user lists, dropdown
 * sources, user rows, permission entries, ticket analytics counts and result envelopes. The
 * envelope classes fix Success by their type, so code decides the outcome by which one it builds,
 * while Message, and in the two-argument form Result, carry the payload.
 */
using System.Collections.Generic;

namespace bralenia.Areas.Admin.Data
{
    /// <summary>
    /// Every field is a string, including id and parent.
    /// </summary>
    public class TreeViewNode
    {
        public string id { get; set; }
        public string parent { get; set; }
        public string text { get; set; }
        public string status { get; set; }
        public string leveltext { get; set; }
    }

    public class group_list
    {
        public int group_id { get; set; }
        public string group_name { get; set; }
        public int count { get; set; }
    }

    /// <summary>
    /// Shares user_id and user_name with clsUser, but keeps only group_id and not the group's name,
    /// and adds a count.
    /// </summary>
    public class user_list_tree
    {
        public int row_id { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public int group_id { get; set; }
        public int count { get; set; }
    }

    public class admintreeview
    {
        public List<group_list> grouplist { get; set; }
        public List<user_list_tree> userlist { get; set; }
    }

    public class role_list
    {
        public int role_id { get; set; }
        public string role_name { get; set; }
    }

    public class brand_list
    {
        public int brand_id { get; set; }
        public string brand_name { get; set; }
    }

    public class Dropdownlist
    {
        public List<group_list> grouplist { get; set; }
        public List<role_list> rolelist { get; set; }
        public List<brand_list> brandlist { get; set; }
    }

    /// <summary>
    /// One user row with both the ids and the names of its group and role; created is held as a
    /// string, not a date.
    /// </summary>
    public class clsUser
    {
        public int row_id { get; set; }
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string group_name { get; set; }
        public string role_name { get; set; }
        public int group_id { get; set; }
        public int role_id { get; set; }
        public bool IsEmailVerified { get; set; }
        public bool IsActive { get; set; }
        public string created { get; set; }
        public string mobileno { get; set; }
        public bool isgrouphead { get; set; }
        public int brand_id { get; set; }
    }

    public class PermissionUser
    {
        public string user_id { get; set; }
        public string user_name { get; set; }
        public string group { get; set; }
    }

    public class PermissionGroup
    {
        public int group_id { get; set; }
        public string group_name { get; set; }
    }

    public class permission
    {
        public string user_id { get; set; }
        public string user_name { get; set; }
        public int Per { get; set; }
    }

    /// <summary>
    /// Adds is_oneway to the user_id, user_name and Per it inherits from permission; is_oneway is
    /// an int, not a bool.
    /// </summary>
    public class assign_permission : permission
    {
        public int is_oneway { get; set; }
    }

    public class TicketAnalytics
    {
        public string ID { get; set; }
        public string name { get; set; }
        public int count { get; set; }
    }

    public class TicketAnalyticsType
    {
        public string type_name { get; set; }
    }

    public class ErrorResultObject<T>
    {
        public ErrorResultObject(T message)
        {
            Message = message;
        }
        /// <summary>
        /// Read-only and always false; with no setter, a model binder or deserializer cannot change
        /// it.
        /// </summary>
        public bool Success { get { return false; } }
        public T Message { get; set; }
    }

    public class SuccessResultObject<T>
    {
        public SuccessResultObject(T message)
        {
            Message = message;
        }
        /// <summary>
        /// Always true, and likewise has no setter.
        /// </summary>
        public bool Success { get { return true; } }
        public T Message { get; set; }
    }

    /// <summary>
    /// Like the one-argument form, but keeps a result and a message apart, each with its own type;
    /// Success is again fixed at true.
    /// </summary>
    public class SuccessResultObject<T1, T2>
    {
        public SuccessResultObject(T1 result, T2 message)
        {
            Result = result;
            Message = message;
        }
        public bool Success { get { return true; } }
        public T1 Result { get; set; }
        public T2 Message { get; set; }
    }
}

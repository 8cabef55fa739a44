/*
 * Plain data holders for user settings: UserInfo carries print and display preferences, language,
 * name, Uri, admin flag, version, email, groups and external IDs; UserInfoDetails holds only
 * language and name, and UserInfoFromServer keeps an _embedded JSON object as an untyped JObject.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Management;
using System.Runtime.Serialization.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using ZalneRen;
using ServerCommunication;

namespace UserInformation
{
    public class UserInfo
    {
        public enum Permission
        { 
            RESOURCE_PRINTER_ACTIVE,
            APP_ADMIN_LOGIN
        
        }
        /// <summary>
        /// Print later and ask every print start off, notifications and the close dialog on,
        /// language "en", name and Uri empty, not admin; version stays 0 and email null.
        /// </summary>
        public UserInfo()
        {
            printLater = false;
            askEveryPrint = false;
            showPrintNotification = true;
            language = "en";
            name = "";
            Uri = "";
            isAdmin = false;
            ShowCloseDialog = true;
        }

        /// <summary>
        /// Assigns the arguments in order to the eight matching fields; version, email, groups and
        /// extIDs keep their defaults.
        /// </summary>
        public UserInfo(bool _pl, bool _aep, bool _spn, string _lang, string _name, string _Uri, bool _ia, bool _scd)
        {
            printLater = _pl;
            askEveryPrint = _aep;
            showPrintNotification = _spn;
            language = _lang;
            name = _name;
            Uri = _Uri;
            isAdmin = _ia;
            ShowCloseDialog = _scd;
        }

        public bool printLater;
        public bool askEveryPrint;
        public bool showPrintNotification;
        public string language;
        public string name;
        public string Uri;
        public bool isAdmin;
        public bool ShowCloseDialog;
        public Int64 version;
        public string email;
        /// <summary>
        /// Both lists start empty under either constructor.
        /// </summary>
        public List<string> groups = new List<string>();
        public List<externalIDs> extIDs = new List<externalIDs>();
    }

    /// <summary>
    /// The user's id at an outside identity provider (source).
    /// </summary>
    public class externalIDs
    {
        public string id;
        public string source;
    }

    public class UserInfoDetails {
        public string language;
        public string name;
    }

    public class UserInfoFromServer {

        public JObject _embedded { get; set; }
    }

}

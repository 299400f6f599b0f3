/*
 * Static helpers shared across the service. They cover fixed-width date and time parsing, option
 * set lookups through the organization service, typed readers for entity attributes, folder
 * creation under the application base directory, and reading connection settings from app
 * settings. The attribute readers share one pattern: a missing key gives the default, and a failed
 * conversion is swallowed and also gives the default. The getCRM readers return values in the
 * types the Configuration constructor takes, converting text to a Guid or an InstallationTypes
 * value.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Linq;
using ConnectIntegrationHub.WebService.CRM;

using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;
using Microsoft.Xrm.Sdk.Messages;
using Microsoft.Xrm.Sdk.Metadata;
using Microsoft.Xrm.Sdk.Client;

namespace ConnectIntegrationHub.WebService.Common
{
    public static class Routines
    {
        /// <summary>
        /// Added to two-digit years in getDateTimeFromString, so year digits 07 give 2007 and 99
        /// gives 2099.
        /// </summary>
        public const int baseYear = 2000;

        /// <summary>
        /// Parses digits at fixed positions with no separators. monthDayYearFormat wins when both
        /// flags are set. A string too short throws from Substring, non-digits throw
        /// FormatException, and an impossible month or day throws from the DateTime constructor.
        /// </summary>
        public static DateTime? getDateTimeFromString(bool monthDayYearFormat = false, bool fourDigitYear = false, string stringValue = null)
        {
            if (String.IsNullOrEmpty(stringValue))
            {
                return null;
            }
            else if (monthDayYearFormat)
            {
                // MMddyyyy layout: positions 0-1 hold the month, 2-3 the day and 4-7 the year.
                return new DateTime(Convert.ToInt32(stringValue.Substring(4, 4), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(0, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(2, 2), CultureInfo.CurrentCulture));
            }
            else if (fourDigitYear)
            {
                // yyyyMMdd layout: positions 0-3 hold the year, 4-5 the month and 6-7 the day.
                return new DateTime(Convert.ToInt32(stringValue.Substring(0, 4), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(4, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(6, 2), CultureInfo.CurrentCulture));
            }
            else
            {
                // yyMMdd layout with baseYear added; characters after the sixth are ignored.
                return new DateTime(baseYear + Convert.ToInt32(stringValue.Substring(0, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(2, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(4, 2), CultureInfo.CurrentCulture));
            } // if
        } // getDateTimeFromString

        /// <summary>
        /// Reads hhmmss by position. The TimeSpan constructor normalizes overflowing parts, so
        /// '017500' gives 1 hour plus 75 minutes, which is 2 h 15 min.
        /// </summary>
        public static TimeSpan? getTimeSpanFromString(string stringValue)
        {
            if (String.IsNullOrEmpty(stringValue))
            {
                return null;
            }
            else
            {
                return new TimeSpan(Convert.ToInt32(stringValue.Substring(0, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(2, 2), CultureInfo.CurrentCulture),
                                    Convert.ToInt32(stringValue.Substring(4, 2), CultureInfo.CurrentCulture));
            } // if
        } // getTimeSpanFromString

        /// <summary>
        /// Finds an option's numeric value by comparing its user-localized label without regard to
        /// case, and returns 0 when no label matches. RetrieveAsIfPublished includes unpublished
        /// customizations in the lookup.
        /// </summary>
        public static int getOptionSetValue(IOrganizationService _service, string entityName, string attributeName, string optionsetText)
        {
            int retVal = 0;

            // Get attribute choices 
            var request = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeName,
                RetrieveAsIfPublished = true
            };

            var response = (RetrieveAttributeResponse)_service.Execute(request);
            // The cast throws InvalidCastException when the attribute is not a picklist.
            var retrievedPicklistAttributeMetadata = (PicklistAttributeMetadata)response.AttributeMetadata;
            var optionList = retrievedPicklistAttributeMetadata.OptionSet;

            foreach (var myOption in optionList.Options)
            {
                // Search by OptionSet Text value 
                if (myOption.Label.UserLocalizedLabel.Label.ToLower() == optionsetText.ToLower())
                {
                    // The first match wins, and later options with the same label are never looked
                    // at.
                    retVal = myOption.Value.Value;
                    break;
                } // if
            } // foreach

            return retVal;
        } // getOptionSetValue

        /// <summary>
        /// Reverse of getOptionSetValue: returns the user-localized label of the option whose value
        /// equals optionsetValue, or an empty string when none does.
        /// </summary>
        public static string getOptionSetText(IOrganizationService _service, string entityName, string attributeName, int optionsetValue)
        {
            string retVal = String.Empty;

            // Get attribute choices 
            var request = new RetrieveAttributeRequest
            {
                EntityLogicalName = entityName,
                LogicalName = attributeName,
                RetrieveAsIfPublished = true
            };

            var response = (RetrieveAttributeResponse)_service.Execute(request);
            var retrievedPicklistAttributeMetadata = (PicklistAttributeMetadata)response.AttributeMetadata;
            var optionList = retrievedPicklistAttributeMetadata.OptionSet;

            foreach (var myOption in optionList.Options)
            {
                // Option values are int?, so an option with no value never matches.
                if (myOption.Value == optionsetValue)
                {
                    retVal = myOption.Label.UserLocalizedLabel.Label;
                    break;
                } // if
            } // foreach

            return retVal;
        } // getOptionSetText

        /// <summary>
        /// Returns an empty string when the key is missing, but null when the key holds null or a
        /// non-string value, so callers meet two different empty results.
        /// </summary>
        public static string getAttributeString(this Entity entity, string fieldName)
        {
            string value = String.Empty;

            if (entity.Attributes.Contains(fieldName))
            {
                value = entity.Attributes[fieldName] as string;
            }

            return value;
        } // getAttributeString

        /// <summary>
        /// Null both when the key is missing and when its value is not an EntityReference.
        /// </summary>
        public static EntityReference getAttributeEntityReference(this Entity entity, string fieldName)
        {
            EntityReference value = null;

            if (entity.Attributes.Contains(fieldName))
            {
                value = entity.Attributes[fieldName] as EntityReference;
            }

            return value;
        } // getAttributeEntityReference

        /// <summary>
        /// A missing key and a failed conversion both give false. Convert.ToBoolean accepts bools
        /// and the text 'True' or 'False' in any case, and treats any nonzero number as true.
        /// </summary>
        public static bool getAttributeBoolean(this Entity entity, string fieldName)
        {
            bool value = false;

            if (entity.Attributes.Contains(fieldName))
            {
                try
                {
                    value = Convert.ToBoolean(entity.Attributes[fieldName], CultureInfo.CurrentCulture);
                }
                catch
                {
                } // try
            }  // if

            return value;
        } // getAttributeBoolean

        /// <summary>
        /// Convert.ToInt32 parses text such as '42' and rounds other numbers to even, so 2.5 gives
        /// 2 and 3.5 gives 4. A present key holding null gives 0, and a type with no conversion,
        /// such as OptionSetValue, gives null.
        /// </summary>
        public static int? getAttributeInteger(this Entity entity, string fieldName)
        {
            int? value = null;

            if (entity.Attributes.Contains(fieldName))
            {
                try
                {
                    value = Convert.ToInt32(entity.Attributes[fieldName], CultureInfo.CurrentCulture);
                }
                catch
                {
                } // try
            }  // if

            return value;
        } // getAttributeInteger

        /// <summary>
        /// Unlike its neighbours this is not an extension method, so it is called as
        /// Routines.getAttributeDateTime(entity, name). A present key holding null gives
        /// DateTime.MinValue.
        /// </summary>
        public static DateTime? getAttributeDateTime(Entity entity, string fieldName)
        {
            DateTime? value = null;

            if (entity.Attributes.Contains(fieldName))
            {
                try
                {
                    value = Convert.ToDateTime(entity.Attributes[fieldName], CultureInfo.CurrentCulture);
                }
                catch
                {
                } // try
            }  // if

            return value;
        } // getAttributeDateTime

        /// <summary>
        /// Also not an extension method. It reads a Money value; any other type fails the cast, and
        /// a null value fails at .Value, so both give null.
        /// </summary>
        public static decimal? getAttributeDecimal(Entity entity, string fieldName)
        {
            decimal? value = null;

            if (entity.Attributes.Contains(fieldName))
            {
                try
                {
                    value = ((Money)entity.Attributes[fieldName]).Value;
                }
                catch
                {
                } // try
            }  // if

            return value;
        } // getAttributeDecimal

        /// <summary>
        /// Unwraps an OptionSetValue; a plain int stored under the key fails the cast and gives
        /// null.
        /// </summary>
        public static int? getAttributeOptionSetInteger(this Entity entity, string fieldName)
        {
            int? value = null;

            if (entity.Attributes.Contains(fieldName))
            {
                try
                {
                    value = ((OptionSetValue)entity.Attributes[fieldName]).Value;
                }
                catch
                {
                } // try
            }  // if

            return value;
        } // getAttributeOptionSetInteger

        /// <summary>
        /// Resolves folderName under the application base directory and creates it, along with any
        /// missing parents, when absent. The returned path ends in a separator, so callers can
        /// append file names directly.
        /// </summary>
        public static string getDirectory(string folderName)
        {
            string cacheDirectory = AppDomain.CurrentDomain.BaseDirectory + folderName + Path.DirectorySeparatorChar;

            if (!Directory.Exists(cacheDirectory))
            {
                Directory.CreateDirectory(cacheDirectory);
            } // if

            return cacheDirectory;
        } // getDirectory

        public static string getTempDirectory()
        {
            // Every call also makes sure the folder exists, so callers need no separate creation
            // step.
            return getDirectory("Temp");
        } // getTempDirectory

        /// <summary>
        /// A missing or empty DebugMode setting means false. Any other value must parse as a
        /// boolean, or Convert.ToBoolean throws FormatException.
        /// </summary>
        public static bool getDebugMode()
        {
            string debugMode = ConfigurationManager.AppSettings["DebugMode"];

            return (!debugMode.IsNullOrEmpty() ? Convert.ToBoolean(debugMode,CultureInfo.CurrentCulture) : false);
        } // getDebugMode

        public static string getCRMConfigurationName()
        {
            return ConfigurationManager.AppSettings["CRMConfigurationName"];
        } // getCRMConfigurationName

        public static string getCRMOrganizationUri()
        {
            return ConfigurationManager.AppSettings["CRMOrganizationUri"];
        } // getCRMOrganizationUri

        /// <summary>
        /// A missing setting gives null, which makes Configuration skip its last device
        /// registration attempt; a malformed Guid throws FormatException.
        /// </summary>
        public static Guid? getCRMApplicationId()
        {
            Guid? applicationId = null;
            string applicationIdconfig = ConfigurationManager.AppSettings["CRMApplicationId"];

            if (!String.IsNullOrEmpty(applicationIdconfig))
            {
                applicationId = new Guid(applicationIdconfig);
            } // if

            return applicationId;
        } // getCRMApplicationId

        public static string getCRMUserName()
        {
            return ConfigurationManager.AppSettings["CRMUserName"];
        } // getCRMUserName

        public static string getCRMPassword()
        {
            return ConfigurationManager.AppSettings["CRMPassword"];
        } // getCRMPassword

        /// <summary>
        /// Defaults to OnPremise when unset. The integer is cast unchecked, so 3 yields a value
        /// matching neither member, which Configuration handles like OnPremise because it tests
        /// only for OnLine.
        /// </summary>
        public static CRM.Configuration.InstallationTypes getCRMInstallationType()
        {
            CRM.Configuration.InstallationTypes installationType = CRM.Configuration.InstallationTypes.OnPremise;
            string installationTypeConfig = ConfigurationManager.AppSettings["CRMInstallationType"];

            if (!String.IsNullOrEmpty(installationTypeConfig))
            {
                installationType = (CRM.Configuration.InstallationTypes)Convert.ToInt32(installationTypeConfig, CultureInfo.CurrentCulture);
            } // if

            return installationType;
        } // getCRMInstallationType
    } // Class Routines
} // Namespace

/*
 * Extension helpers for build alert text and XML. They map build phase and build status values to
 * localized resource strings, describe the local time zone for a given date, and serialize an
 * object into an XDocument.
 */
namespace Zaldaza.TeamAlert
{
    using System;
    using System.Linq.Expressions;
    using System.Xml.Linq;
    using System.Xml.Serialization;
    using Microsoft.TeamFoundation.Build.Server;

    internal static class Helper
    {
        /// <summary>
        /// Values other than Unknown, Failed and Succeeded fall through to an empty string.
        /// </summary>
        public static string Localize(this BuildPhaseStatus buildPhaseStatus)
        {
            switch (buildPhaseStatus)
            {
                case Microsoft.TeamFoundation.Build.Server.BuildPhaseStatus.Unknown:
                    {
                        return StringResources.Status_Unknown;
                    }
                case Microsoft.TeamFoundation.Build.Server.BuildPhaseStatus.Failed:
                    {
                        return StringResources.Status_Failed;
                    }
                case Microsoft.TeamFoundation.Build.Server.BuildPhaseStatus.Succeeded:
                    {
                        return StringResources.Status_Succeeded;
                    }

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Maps each build status to its resource string. Succeeded uses the resource for a
        /// successfully completed build rather than a plain succeeded label.
        /// </summary>
        public static string Localize(this BuildStatus status)
        {
            switch (status)
            {
                case Microsoft.TeamFoundation.Build.Server.BuildStatus.Stopped:
                    {
                        return StringResources.Status_Stopped;
                    }

                case Microsoft.TeamFoundation.Build.Server.BuildStatus.NotStarted:
                    {
                        return StringResources.Status_NotStarted;
                    }

                case Microsoft.TeamFoundation.Build.Server.BuildStatus.InProgress:
                    {
                        return StringResources.Status_InProgress;
                    }
                case Microsoft.TeamFoundation.Build.Server.BuildStatus.Succeeded:
                    {
                        // Status_SuccessfullyCompleted is used here, while the phase mapping above
                        // uses Status_Succeeded.
                        return StringResources.Status_SuccessfullyCompleted;
                    }
                case Microsoft.TeamFoundation.Build.Server.BuildStatus.PartiallySucceeded:
                    {
                        return StringResources.Status_PartiallySucceeded;
                    }
                case Microsoft.TeamFoundation.Build.Server.BuildStatus.Failed:
                    {
                        return StringResources.Status_Failed;
                    }

                default:
                    // Any status not listed above, including flag combinations, gives an empty
                    // string.
                    return string.Empty;
            }
        }

        /// <summary>
        /// The name depends on the date passed in, so a date in summer and one in winter can give
        /// different names in the same zone.
        /// </summary>
        public static string GetLocalTimeZoneName(this DateTime date)
        {
            var timeZone = System.TimeZone.CurrentTimeZone;

            return timeZone.IsDaylightSavingTime(date) ? timeZone.DaylightName : timeZone.StandardName;
        }

        /// <summary>
        /// Returns the zone's offset from UTC at the given time, in TimeSpan text form with a
        /// leading sign.
        /// </summary>
        public static string GetLocalTimeZoneOffset(this DateTime dateTime)
        {
            var offset = System.TimeZone.CurrentTimeZone.GetUtcOffset(dateTime);

            // Zero and positive offsets get the current culture's positive sign in front, so +2
            // hours gives "+02:00:00". A negative TimeSpan already prints its minus sign, as in
            // "-05:00:00".
            return offset >= TimeSpan.Zero ? System.Globalization.NumberFormatInfo.CurrentInfo.PositiveSign + offset : offset.ToString();
        }

        /// <summary>
        /// The serializer writes straight into an empty XDocument through that document's own
        /// writer.
        /// </summary>
        public static XDocument SerializeToXml(this XmlSerializer serializer, object o)
        {
            var xmlDocument = new XDocument();

            // Disposing the writer completes the document's content, so the document is returned
            // only after the using block has ended.
            using (var writer = xmlDocument.CreateWriter())
            {
                serializer.Serialize(writer, o);
            }

            return xmlDocument;
        }
    }
}

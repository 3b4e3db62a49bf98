/*
 * Turns remaining running hours until service and running hours per day into a colour name and a
 * bar width percentage for a maintenance display. The constructor converts both inputs and, only
 * when the daily rate is nonzero, classifies the days remaining and sizes the bar; otherwise the
 * grey colour and 100 percent width stay in place. The getters only read these results, except
 * that GetStatusWidth raises a non-positive width to 5.
 */
using System;

namespace Garvobex.Interoperability.Library.Dasap.Protocol
{
    /// <summary>
    /// Class for getting Maintenance status image URL
    /// </summary>
    public class GetServiceStatus
    {
        private double runningHoursToService = 0;
        private double runningHoursPerDay = 0;

        private static readonly string GREEN_IMAGE = "seagreen";
        private static readonly string RED_IMAGE = "firebrick";
        private static readonly string YELLOW_IMAGE = "goldenrod";
        private static readonly string GREY_IMAGE = "grey";

        /// <summary>
        /// Grey at full width is what callers get when either input is null or DBNull or the daily
        /// rate is zero.
        /// </summary>
        private string imageToReturn = GREY_IMAGE;
        private double percentWidthOfImage = 100;

        /// <summary>
        /// Constructor where input arguments are mandatory.
        /// </summary>
        /// <param name="objRunningHoursToService"></param>
        /// <param name="objRunningHoursPerDay"></param>
        public GetServiceStatus(object objRunningHoursToService, object objRunningHoursPerDay)
        {
            if (objRunningHoursToService == null || objRunningHoursToService == DBNull.Value)
                return;

            if (objRunningHoursPerDay == null || objRunningHoursPerDay == DBNull.Value)
                return;

            try
            {
                runningHoursToService = Convert.ToDouble(objRunningHoursToService);
                runningHoursPerDay = Convert.ToDouble(objRunningHoursPerDay);
            }
            catch (FormatException e)
            {
                throw new FormatException ("Invalid data type for RunningHoursToService or RunningHoursPerDay " + e.ToString());
            }

            // Keeps GetStatusImageName from dividing by zero.
            if (runningHoursPerDay != 0)
            {
                GetStatusImageName();
            }
        }

        private void GetStatusImageName()
        {
            int errorDays = 10;
            int warningDays = 20;

            if (errorDays > warningDays)
            {
                throw new Exception("Maintenance \"Error days\" is greater then \"Warning Days\"");
            }

            // Days of running left before service at the current daily rate.
            double days = runningHoursToService / runningHoursPerDay;

            int longestBarLength = errorDays + warningDays;
            // The bar spans 30 days; for example 150 hours at 10 hours per day gives 15 days and a
            // width of (30 - 15) / 30 * 100 = 50, so fewer days remaining means a wider bar.
            percentWidthOfImage = ((longestBarLength - days) / longestBarLength) * 100;

            // Up to 10 days, including negative values for overdue service, is red, above 10 and
            // up to 20 is yellow, and above 20 is green.
            if (days <= errorDays)
            {
                imageToReturn = RED_IMAGE;
            }
            else if (days > errorDays && days <= warningDays)
            {
                imageToReturn = YELLOW_IMAGE;
            }
            else
            {
                imageToReturn = GREEN_IMAGE;
            }
        }

        /// <summary>
        /// Returns image for scheduled maintenance.
        /// </summary>
        /// <returns></returns>
        public string GetStatusImage()
        {
            return this.imageToReturn;
        }

        /// <summary>
        /// Returns width of image for scheduled maintenance.
        /// </summary>
        /// <returns></returns>
        public int GetStatusWidth()
        {
            // Image must have a least a width so it can be seen by the eye
            if (percentWidthOfImage <= 0)
            {
                // Only the lower end is clamped; an overdue unit at -15 days gives a width of 150,
                // which is returned as is, and the cast truncates, so 33.3 becomes 33.
                percentWidthOfImage = 5;
            }

            return (int)percentWidthOfImage;
        }
    }
}

/*
 * Implements the XPO ILogger as a pass-through: nothing is buffered, so the count figures stay
 * zero, and each message goes to BaseController.grava_log only while Enabled is true.
 */
namespace TelleNo.Architecture.Web.Controllers
{
    public class XpoDebugLogger : DevExpress.Xpo.Logger.ILogger
    {

        public XpoDebugLogger()
        {
            // Logging starts switched off, so nothing is written until a caller sets Enabled to
            // true.
            Enabled = false;
        }

        public int Count
        {
            get
            {
                return 0;
            }
        }

        public int LostMessageCount
        {
            get
            {
                return 0;
            }
        }

        public bool IsServerActive
        {
            get
            {
                return true;
            }
        }

        public bool Enabled
        {
            get;
            set;
        }

        public int Capacity
        {
            get
            {
                return 0;
            }
        }

        public void ClearLog()
        {
        }
        public void Log(DevExpress.Xpo.Logger.LogMessage message)
        {

            if (Enabled)
            {
                // A new BaseController is built for every message, and none is kept between calls.
                BaseController base_obj = new BaseController();

                base_obj.grava_log("Diagnostico: ", message.ToString(), "", 0);
            }

        }
        /// <summary>
        /// Each entry goes through the single-message overload, so the Enabled check applies to
        /// every message, and an empty array writes nothing.
        /// </summary>
        public void Log(DevExpress.Xpo.Logger.LogMessage[] messages)
        {

            foreach (DevExpress.Xpo.Logger.LogMessage message in messages)
            {
                Log(message);
            }

        }
    }

}

namespace BIWebIA.Models
{
    /// <summary>
    /// One entry of the job's operations log: its id, its text and the portal path it ran for.
    /// </summary>
    public class log_gravacoes
    {
        public string log_id { get; set; }
        public string log_texto { get; set; }
        public string urlportal { get; set; }

        public void setlog_id()
        {
            log_id = Guid.NewGuid().ToString("N");
        }
    }
}

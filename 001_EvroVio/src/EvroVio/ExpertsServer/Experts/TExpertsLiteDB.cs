/*
 * Holds one expert's account and status fields, and Clone copies them into a new object.
 */
using MySql.Data.MySqlClient;

namespace ExpertsServer
{
    public class TExpertItem
	{
        public string ExpertID;
        public string ExpertName;
        public string ExpertPassword;
        public string ExpertZone;
        public string ExpertTextDescription;
		public string ExpertPhone;
        public MeasurementExperts.TMeasurementExpertRole ExpertRole;
        public int ExpertState;
        public TExpertWorkMode WorkMode;
        public bool flStandby;

        /// <summary>
        /// Copies all ten fields while holding a lock on the source, so a writer that also locks it
        /// cannot change the values partway through the copy. String fields are shared rather than
        /// duplicated.
        /// </summary>
        public TExpertItem Clone()
		{
			TExpertItem Answer = new TExpertItem();

			lock(this)
			{
				Answer.ExpertID = this.ExpertID;
				Answer.ExpertName = this.ExpertName;
				Answer.ExpertPassword = this.ExpertPassword;
				Answer.ExpertZone = this.ExpertZone;
				Answer.ExpertPhone = this.ExpertPhone;
				Answer.ExpertTextDescription = this.ExpertTextDescription;
				Answer.ExpertRole = this.ExpertRole;
				Answer.ExpertState = this.ExpertState;
				Answer.WorkMode = this.WorkMode;
				Answer.flStandby = this.flStandby;
			}
			
			return Answer;
		}
	}
}

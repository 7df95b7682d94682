using System;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Security;
using System.Net.Sockets;
using System.Threading;
using System.Data;
using System.Text;
using System.Diagnostics;
using System.Text.Json;

namespace EvroVio
{
	/// <summary>
	/// Client facade: every operation is a request/response round trip through ServerPool. After
	/// Destroy sets ServerPool to null, further calls have no pool to use.
	/// </summary>
	public class TESNServer : IESNServer
	{
		public TESNServer.TServerPool ServerPool;

		public TESNServer()
			: base()
		{
			// Building the pool starts every item synchronously, so this constructor blocks until
			// each item has started or failed.
			ServerPool = new TESNServer.TServerPool((TESNServer)this);
		}

		public void Destroy()
		{
			if (ServerPool != null)
			{
				// Clearing the field after stopping makes a second Destroy call do nothing.
				ServerPool.Destroy(); ServerPool = null;
			}
		}

		/// <summary>
		/// Sends one request to a pooled item and parses the reply. An error reported by the worker
		/// becomes an ordinary Exception carrying the decoded text.
		/// </summary>
		protected JsonDocument DoProcessRequest(string Request, ref bool flCancel)
		{
			try
			{
				string jsonResult = ServerPool.Items_NextFreeItem_ProcessRequest(Request, ref flCancel);
				// An empty reply means the item sent a zero-length body; methods that ignore the
				// response are unaffected by the null.
				if (jsonResult.Length == 0) return null;

				JsonDocument Response = JsonDocument.Parse(jsonResult);
				JsonElement jsonE;
				// Error replies carry an "Exception" object whose "Text" is base64 UTF-8, decoded
				// here into the exception message.
				if (Response.RootElement.TryGetProperty("Exception", out jsonE))
				{
					int Code = Convert.ToInt32(jsonE.GetProperty("Code").ToString());
					string Text = Encoding.UTF8.GetString(Convert.FromBase64String(jsonE.GetProperty("Text").ToString()));
					throw new Exception(Text);
				}
				return Response;
			}
			catch (System.Exception E)
			{
				// Everything is logged once here, including the error built above, pool timeouts
				// and cancellation, then rethrown unchanged.
				TLog.Instance.WriteError("ESNServer.DoProcessRequest()", "exception: " + E.Message, E);
				throw;
			}
		}

		public void AddExpertStatistic(string str, ref bool flCancel)
		{
			// Strings go into the hand-built JSON as base64 of their UTF-8 bytes, so quotes,
			// backslashes or line breaks in str cannot break the request; for example "ab" is sent
			// as "YWI=".
			string Request = "{\"Type\": \"AddExpertStatistic\", " +
			"\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"" +
			"}";
			// The reply is not read; success is the absence of an exception from DoProcessRequest.
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public int Check(int Code, ref bool flCancel)
		{
			// Numbers are also sent as JSON strings, e.g. Code 5 becomes "Code": "5".
			string Request = "{\"Type\": \"Check\", " +
			"\"Code\": \"" + Code.ToString() + "\"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			// JsonElement.ToString yields the raw text of a number or the content of a string, so
			// Convert.ToInt32 accepts "Result" in either form.
			return Convert.ToInt32(OutStr);
		}

		public void CheckCreateMeasurement(int ObjectID, int MeasurementType, double MeasurementTimeID, int MeasurementFormat, out int MeasurementID, ref bool flCancel)
		{
			// MeasurementTimeID is a double turned into text by Convert.ToString, which formats
			// with the current culture.
			string Request = "{\"Type\": \"CheckCreateMeasurement\", " +
			"\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
			"\"MeasurementType\": \"" + Convert.ToString(MeasurementType) + "\", " +
			"\"MeasurementTimeID\": \"" + Convert.ToString(MeasurementTimeID) + "\", " +
			"\"MeasurementFormat\": \"" + Convert.ToString(MeasurementFormat) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			MeasurementID = Convert.ToInt32(OutStr);
		}

		public void ConvertMeasurementUIDToTimeID(string UID, out string TimeID, ref bool flCancel)
		{
			string Request = "{\"Type\": \"ConvertMeasurementUIDToTimeID\", " +
			"\"UID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UID)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			// Text results come back base64 encoded as well and are decoded with UTF-8 to mirror
			// the request encoding.
			TimeID = (string)enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string CreatePatient(string str, ref bool flCancel)
		{
			string Request = "{\"Type\": \"CreatePatient\", " +
			"\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		/// <summary>
		/// Goes to whichever item the pool picks next, not to all items; each item already receives
		/// its own Initialize or Finalize through TItem.
		/// </summary>
		public void Finalize(ref bool flCancel)
		{
			string Request = "{\"Type\": \"Finalize\"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public string GetHolterMeasurementsList(int Count, ref bool flCancel)
		{
			// Count is sent as a decimal string; the list comes back as base64 UTF-8 text.
			string Request = "{\"Type\": \"GetHolterMeasurementsList\", " +
			"\"Count\": \"" + Convert.ToString(Count) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetHolterMeasurementsListByObjectName(string ObjectName, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetHolterMeasurementsListByObjectName\", " +
			"\"ObjectName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ObjectName)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetHolterMeasurementsListByObjectName1(string ObjectName, string UserDomains, ref bool flCancel)
		{
			// Same shape as the request above plus a base64 UserDomains field, under its own Type
			// value.
			string Request = "{\"Type\": \"GetHolterMeasurementsListByObjectName1\", " +
			"\"ObjectName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ObjectName)) + "\", " +
			"\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetMeasurementDatabaseStatistics(string pRequest, ref bool flCancel)
		{
			// pRequest travels under the key "Request" as opaque base64, so it may itself be JSON
			// without escaping.
			string Request = "{\"Type\": \"GetMeasurementDatabaseStatistics\", " +
			"\"Request\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pRequest)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public void GetMeasurementDiagnosys(int MeasurementID, out string Diagnosys, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetMeasurementDiagnosys\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			Diagnosys = (string)enc.GetString(Convert.FromBase64String(OutStr));
		}

		public void GetMeasurementInfo(int MeasurementID, int Version, out string OutStr, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetMeasurementInfo\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
			"\"Version\": \"" + Convert.ToString(Version) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string Result = jsonResult.ToString();
			OutStr = (string)enc.GetString(Convert.FromBase64String(Result));
		}

		public void GetMeasurementObject(int MID, out int OID, ref bool flCancel)
		{
			// The measurement id goes out under "MID" and the integer "Result" is returned through
			// OID.
			string Request = "{\"Type\": \"GetMeasurementObject\", " +
			"\"MID\": \"" + Convert.ToString(MID) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			OID = Convert.ToInt32(OutStr);
		}

		public string GetMeasurementsList(string InData, string UserDomains, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetMeasurementsList\", " +
			"\"InData\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(InData)) + "\", " +
			"\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetObjectMeasurementsList(int ObjectID, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetObjectMeasurementsList\", " +
			"\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetObjectMeasurementsList1(int ObjectID, string UserDomains, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetObjectMeasurementsList1\", " +
			"\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
			"\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetObjectMeasurementsList2(int ObjectID, int MeasurementType, string UserDomains, ref bool flCancel)
		{
			// ObjectID and MeasurementType are plain decimal strings; only UserDomains is base64.
			string Request = "{\"Type\": \"GetObjectMeasurementsList2\", " +
			"\"ObjectID\": \"" + Convert.ToString(ObjectID) + "\", " +
			"\"MeasurementType\": \"" + Convert.ToString(MeasurementType) + "\", " +
			"\"UserDomains\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(UserDomains)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetObjectMeasurementsList3(string Params, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetObjectMeasurementsList3\", " +
			"\"Params\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Params)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public string GetPatientIDsList(string str, ref bool flCancel)
		{
			string Request = "{\"Type\": \"GetPatientIDsList\", " +
			"\"str\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(str)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStr));
		}

		public void GetPatientInfo(int MeasurementID, out string Fam, out string Name, out string PName, ref bool flCancel)
		{
			// The reply holds three separate base64 properties rather than a single "Result"; each
			// is decoded on its own.
			string Request = "{\"Type\": \"GetPatientInfo\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Fam");
			string OutStrFam = jsonResult.ToString();
			Fam = (string)enc.GetString(Convert.FromBase64String(OutStrFam));
			jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Name");
			string OutStrName = jsonResult.ToString();
			Name = (string)enc.GetString(Convert.FromBase64String(OutStrName));
			jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("PName");
			string OutStrPName = jsonResult.ToString();
			PName = (string)enc.GetString(Convert.FromBase64String(OutStrPName));
		}

		/// <summary>
		/// Like Finalize, this reaches only the item picked for this call.
		/// </summary>
		public void Initialize(ref bool flCancel)
		{
			string Request = "{\"Type\": \"Initialize\"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public int ProcessMeasurementFolder(string MeasurementFolder, out bool flExpertProcessed, ref bool flCancel)
		{
			string Request = "{\"Type\": \"ProcessMeasurementFolder\", " +
			"\"MeasurementFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementFolder)) + "\"" +
			"}";
			// The reply carries both "flExpertProcessed" and "Result"; both must be present or
			// GetProperty throws KeyNotFoundException.
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("flExpertProcessed");
			string OutStrflExpertProcessed = jsonResult.ToString();
			// Convert.ToBoolean takes "True"/"False" in any letter case and throws FormatException
			// on anything else, such as "1".
			flExpertProcessed = Convert.ToBoolean(OutStrflExpertProcessed);
			jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			return Convert.ToInt32(OutStr);
		}

		/// <summary>
		/// The fragment bytes are handed over through a temporary file rather than inside the JSON
		/// request.
		/// </summary>
		public string ProcessMeasurementFragment(int MeasurementID, Array MeasurementFragment, ref bool flCancel)
		{
			string TempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				using (FileStream File = new FileStream(TempFile, FileMode.Create, FileAccess.Write))
				{
					// The cast requires MeasurementFragment to be a byte[]; any other Array type
					// throws InvalidCastException before a request is sent.
					File.Write((byte[])MeasurementFragment, (int)0, MeasurementFragment.Length);
				}
				// Only the temp file path goes into the request, base64 encoded; the item is
				// expected to read the bytes from disk.
				string Request = "{\"Type\": \"ProcessMeasurementFragment\", " +
				"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
				"\"MeasurementFragment\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(TempFile)) + "\"" +
				"}";
				JsonDocument Response = DoProcessRequest(Request, ref flCancel);
				Encoding enc = Encoding.UTF8;
				JsonElement jsonResult = Response.RootElement;
				jsonResult = jsonResult.GetProperty("Result");
				string OutStr = jsonResult.ToString();
				return enc.GetString(Convert.FromBase64String(OutStr));
			}
			finally
			{
				// The file is deleted once the reply has arrived or any step has thrown, so the
				// item has to finish reading it before it answers.
				System.IO.File.Delete(TempFile);
			}
		}

		public int ProcessMeasurementFragmentFolder(string MeasurementFolder, out string ProcessResult, ref bool flCancel)
		{
			// The request key is "MeasurementFragmentFolder" even though the parameter is
			// MeasurementFolder.
			string Request = "{\"Type\": \"ProcessMeasurementFragmentFolder\", " +
			"\"MeasurementFragmentFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementFolder)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("ProcessResult");
			string OutStrProcessResult = jsonResult.ToString();
			ProcessResult = (string)enc.GetString(Convert.FromBase64String(OutStrProcessResult));
			// "ProcessResult" is base64 text and "Result" is an integer status; both come from the
			// same reply.
			jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStrResult = jsonResult.ToString();
			return Convert.ToInt32(OutStrResult);
		}

		public Array ProcessMeasurementSpecifically(int MeasurementID, int ProcessType, ref bool flCancel)
		{
			string Request = "{\"Type\": \"ProcessMeasurementSpecifically\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
			"\"ProcessType\": \"" + Convert.ToString(ProcessType) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStr = jsonResult.ToString();
			// Here the decoded bytes are returned as they are (a byte[]), not converted to text.
			return Convert.FromBase64String(OutStr);
		}

		public string ProcessRequest(string pRequest, ref bool flCancel)
		{
			// Generic pass-through: the caller's request text is wrapped as base64 and the item's
			// text result is unwrapped.
			string Request = "{\"Type\": \"ProcessRequest\", " +
			"\"Request\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(pRequest)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStrResult = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStrResult));
		}

		public void SetMeasurementDiagnosys(int MeasurementID, string Diagnosys, string ExpertName, string ExpertSignature, ref bool flCancel)
		{
			string Request = "{\"Type\": \"SetMeasurementDiagnosys\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
			"\"Diagnosys\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Diagnosys)) + "\", " +
			"\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
			"\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public void SetMeasurementDiagnosys1(int MeasurementID, string Diagnosys, string ExpertName, string ExpertSignature, string ExpertID, ref bool flCancel)
		{
			string Request = "{\"Type\": \"SetMeasurementDiagnosys1\", " +
			"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
			"\"Diagnosys\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Diagnosys)) + "\", " +
			"\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
			"\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\", " +
			"\"ExpertID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertID)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public void SetMeasurementHolterDiagnosys(int MeasurementID, Array Diagnosys, string ExpertName, string ExpertSignature, ref bool flCancel)
		{
			// Same temp-file hand-off as ProcessMeasurementFragment: Diagnosys must be a byte[],
			// and the file is removed in finally.
			string TempFile = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			try
			{
				using (FileStream File = new FileStream(TempFile,
			 FileMode.Create, FileAccess.Write))
					File.Write((byte[])Diagnosys, (int)0,
			 Diagnosys.Length);
				string Request = "{\"Type\": \"SetMeasurementHolterDiagnosys\", " +
				"\"MeasurementID\": \"" + Convert.ToString(MeasurementID) + "\", " +
				"\"Diagnosys\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(TempFile)) + "\", " +
				"\"ExpertName\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertName)) + "\", " +
				"\"ExpertSignature\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(ExpertSignature)) + "\"" +
				"}";
				JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			}
			finally
			{
				System.IO.File.Delete(TempFile);
			}
		}

		public void UpdateObjectMeasurementFolder(string PatientFolder, string TimeID, ref bool flCancel)
		{
			string Request = "{\"Type\": \"UpdateObjectMeasurementFolder\", " +
			"\"PatientFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(PatientFolder)) + "\", " +
			"\"TimeID\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(TimeID)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public void UpdatePatientFolder(string PatientFolder, bool UpdateFiles, bool UpdateSubFolders, ref bool flCancel)
		{
			// Booleans are sent as "1" or "0" strings.
			string Request = "{\"Type\": \"UpdatePatientFolder\", " +
			"\"PatientFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(PatientFolder)) + "\", " +
			"\"UpdateFiles\": \"" + (UpdateFiles ? "1" : "0") + "\", " +
			"\"UpdateSubFolders\": \"" + (UpdateSubFolders ? "1" : "0") + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public void UploadNewCGMs(string MeasurementsFolder, ref bool flCancel)
		{
			// No result is read; the variant with the 1 suffix below sends its own Type and
			// returns the decoded "Result" text.
			string Request = "{\"Type\": \"UploadNewCGMs\", " +
			"\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public string UploadNewCGMs1(string MeasurementsFolder, ref bool flCancel)
		{
			string Request = "{\"Type\": \"UploadNewCGMs1\", " +
			"\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStrResult = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStrResult));
		}

		public void UploadPacientsCGMs(string MeasurementsFolder, ref bool flCancel)
		{
			string Request = "{\"Type\": \"UploadPacientsCGMs\", " +
			"\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
		}

		public string UploadPacientsCGMs1(string MeasurementsFolder, ref bool flCancel)
		{
			string Request = "{\"Type\": \"UploadPacientsCGMs1\", " +
			"\"MeasurementsFolder\": \"" + Convert.ToBase64String(Encoding.UTF8.GetBytes(MeasurementsFolder)) + "\"" +
			"}";
			JsonDocument Response = DoProcessRequest(Request, ref flCancel);
			Encoding enc = Encoding.UTF8;
			JsonElement jsonResult = Response.RootElement;
			jsonResult = jsonResult.GetProperty("Result");
			string OutStrResult = jsonResult.ToString();
			return enc.GetString(Convert.FromBase64String(OutStrResult));
		}

		/// <summary>
		/// Owns the worker items, their folders and processes. lock(this) guards the round-robin
		/// cursor and folder changes, while each item's named lock guards its process and any
		/// request running on it.
		/// </summary>
		public class TServerPool
		{
			/// <summary>
			/// Folder "0" is the template: it is skipped when loading items and copied when an item
			/// is added or updated, so it is never started.
			/// </summary>
			private const string Prototype_Item_Name = "0";

			/// <summary>
			/// Item folders are numbered 1 to 99, which gives ports 30001 to 30099.
			/// </summary>
			const int Item_Index_Maximum = 99;

			private TESNServer ESNServer;
			/// <summary>
			/// Kept in a field so the hourly timer stays referenced for the life of the pool.
			/// </summary>
			private Timer Items_Timer;

			/// <summary>
			/// Replaced as a whole by Items_Load and never changed in place, so readers copy the
			/// reference once and iterate that snapshot.
			/// </summary>
			private volatile TESNServer.TServerPool.TItem[] Items = new TESNServer.TServerPool.TItem[0];
			/// <summary>
			/// Round-robin cursor, read and advanced only under lock(this).
			/// </summary>
			private int Items_Process_Index = 0;
			/// <summary>
			/// Seconds a single request may spend looking for a usable item.
			/// </summary>
			private const int Items_NextFreeItem_ProcessRequest_Timeout = 300;

			/// <summary>
			/// Recreates the Source tree under Destination by replacing the Source text in each
			/// directory and file path with Destination, overwriting files that already exist.
			/// </summary>
			private static void Folder_Copy(string Source, string Destination)
			{
				Directory.CreateDirectory(Destination);
				//              Now Create all of the directories
				foreach (string dirPath in Directory.GetDirectories(Source, "*",
				SearchOption.AllDirectories))
				Directory.CreateDirectory(dirPath.Replace(Source, Destination));
				//Copy all the files &              Replaces any files with the same name
				foreach (string newPath in Directory.GetFiles(Source, "*.*",
				SearchOption.AllDirectories))
				System.IO.File.Copy(newPath, newPath.Replace(Source, Destination), true);
			}

			/// <summary>
			/// Recursive delete of the whole item folder, including the executable.
			/// </summary>
			private static void Folder_Remove(string Folder)
			{
				Directory.Delete(Folder, true);
			}

			public TServerPool(TESNServer pESNServer)
				: base()
			{
				ESNServer = pESNServer;
				// stop stray items
				Process[] MyProcesses = Process.GetProcessesByName(TESNServer.TServerPool.TItem.Process_Name);
				foreach (Process MyProcess in MyProcesses) MyProcess.Kill();
				// Loading must come first: Items_Start iterates the array that Items_Load
				// publishes.
				Items_Load();
				Items_Start();
				{
					// The first tick comes one hour after construction, then every hour.
					int TimerInterval = /*1 hour = */3600000;
					Items_Timer = new Timer(new TimerCallback(Items_Timer_DoOnTime), null, TimerInterval, TimerInterval);
				}
				// Reports Items.Length, which counts loaded items, including any whose start
				// failed and was only logged.
				TLog.Instance.WriteInfo("ESNServer.ServerPool", "Instances have been started, count: " + Convert.ToString(Items.Length));
			}

			public void Destroy()
			{
				Items_Stop();
			}

			private string Items_Folder()
			{
				// Path.GetDirectoryName of a base directory that ends in a separator returns that
				// directory itself, so instances live under the application's base folder.
				return Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory) + "/ESNServer/INSTANCEs";
			}

			/// <summary>
			/// Rebuilds the item array from the instance subfolders, reusing the TItem objects that
			/// already exist so that running process handles survive a reload.
			/// </summary>
			public void Items_Load()
			{
				String[] FolderPaths = Directory.GetDirectories(Items_Folder());
				// Paths are ordered as strings, so folders 0, 1, 10, 2 keep that order and the
				// round-robin follows it.
				Array.Sort(FolderPaths, (x, y) => String.Compare(x, y));
				int PathsCount = FolderPaths.Length;
				// The array is one slot smaller than the folder count, so exactly one folder named
				// "0" is expected among the subfolders.
				TESNServer.TServerPool.TItem[] Data = new TESNServer.TServerPool.TItem[PathsCount - 1];
				int DataIndex = 0;
				for (int I = 0; I < PathsCount; I += 1)
				{
					String FolderPath = FolderPaths[I];
					FileInfo FI = new FileInfo(FolderPath);
					String ItemName = FI.Name;
					if (ItemName.Equals(Prototype_Item_Name)) continue;
					// New folders become unstarted items; existing names keep their current TItem
					// and process.
					TESNServer.TServerPool.TItem Item = Items_Item_Get(ItemName);
					if (Item == null) Item = new TESNServer.TServerPool.TItem(FolderPath, ItemName);
					Data[DataIndex] = Item;
					DataIndex += 1;
				}
				Items = Data;
			}

			/// <summary>
			/// Creates the next item folder from the template and returns its name. The new item is
			/// loaded but not started.
			/// </summary>
			public string Items_AddItem()
			{
				string Result;
				lock (this)
				{
					int ItemIndexMinimum = -1;
					// Picks the lowest number not in use among loaded items, e.g. items 1, 2 and 4
					// give "3"; the check is against Items, not against the disk.
					for (int I = 1; I <= Item_Index_Maximum; I += 1) if (Items_Item_Get(Convert.ToString(I)) == null)
						{
							ItemIndexMinimum = I;
							break;
						}
					if (ItemIndexMinimum == -1) throw new Exception("there is no free item index");
					Result = Convert.ToString(ItemIndexMinimum);
					String SourcePath = Items_Folder() + "/" + Prototype_Item_Name;
					String DestinationPath = Items_Folder() + "/" + Result;
					Folder_Copy(SourcePath, DestinationPath);
				}
				// Reload runs outside the lock so the new folder appears in Items.
				Items_Load();
				return Result;
			}

			public TESNServer.TServerPool.TItem[] Items_Get()
			{
				return Items;
			}

			/// <summary>
			/// Each start failure is logged per item, so one failing worker does not keep the
			/// others from starting.
			/// </summary>
			public void Items_Start()
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				foreach (TESNServer.TServerPool.TItem Item in cItems)
				{
					try
					{
						Item.Start();
					}
					catch (Exception E)
					{
						TLog.Instance.WriteError("ESNServer.Items_Start()", "error of starting item:" + Item.Name + ": " + E.Message, E);
					}
				}
			}

			public void Items_Stop()
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				// Each Stop takes that item's named lock, so it waits for a request running on the
				// item to release it.
				foreach (TESNServer.TServerPool.TItem Item in cItems) Item.Stop();
			}

			public void Items_Restart()
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				foreach (TESNServer.TServerPool.TItem Item in cItems)
				{
					try
					{
						Item.Restart();
					}
					catch (Exception E)
					{
						TLog.Instance.WriteError("ESNServer.Items_Restart()", "error of restarting item:" + Item.Name + ": " + E.Message, E);
					}
				}
			}

			/// <summary>
			/// Re-copies each item's folder from the template and starts it again, then reloads the
			/// array once at the end rather than once per item.
			/// </summary>
			public void Items_UpdateAndStart()
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				foreach (TESNServer.TServerPool.TItem Item in cItems)
				{
					// Passing false defers the reload; a null result means the name is no longer
					// loaded, and that item is skipped.
					TESNServer.TServerPool.TItem ItemUpdated = Items_Item_Update(Item.Name, false);
					if (ItemUpdated != null) ItemUpdated.Start();
				}
				Items_Load();
			}

			/// <summary>
			/// Acts only on a tick that falls in hour 2 local time: on Mondays items are re-copied
			/// from the template, on other days they are only restarted.
			/// </summary>
			private void Items_Timer_DoOnTime(object stateObject)
			{
				int TimeOfUpdating_Hour = 2;
				DayOfWeek DayOfUpdating = DayOfWeek.Monday;
				if (DateTime.Now.Hour == TimeOfUpdating_Hour)
				{
					// The work runs on its own thread because starting items can take about a
					// minute each; its errors are logged there because nothing else observes that
					// thread.
					Thread ProcThread = new Thread(() =>
					{
						try
						{
							if (DateTime.Now.DayOfWeek == DayOfUpdating) Items_UpdateAndStart();
							else Items_Restart();
						}
						catch (Exception e)
						{
							TLog.Instance.WriteError("ESNServer.Items.Restarting", "error: " + e.Message, e);
						}
					});
					ProcThread.Start();
				}
			}

			/// <summary>
			/// Linear search of the current snapshot by exact name; returns null if the name is not
			/// loaded.
			/// </summary>
			public TESNServer.TServerPool.TItem Items_Item_Get(string ItemName)
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				foreach (TESNServer.TServerPool.TItem item in cItems) if (item.Name.Equals(ItemName)) return item;
				return null;
			}

			/// <summary>
			/// Stops the item and deletes its folder under both lock(this) and the item's named
			/// lock. Returns the removed item, or null if the name is unknown.
			/// </summary>
			public TESNServer.TServerPool.TItem Items_Item_Remove(string Name, bool flReloadItems)
			{
				TESNServer.TServerPool.TItem Item;
				lock (this)
				{
					Item = Items_Item_Get(Name);
					if (Item == null) return Item;
					TNamedLock NamedLock = TNamedLock.Lock(Item.Lock_Name());
					try
					{
						Item.DoStop();
						String DestinationPath = Items_Folder() + "/" + Item.Name;
						Folder_Remove(DestinationPath);
					}
					finally
					{
						NamedLock.Unlock();
					}
				}
				// With flReloadItems false the removed item stays in Items, with no process, until
				// the next load.
				if (flReloadItems) Items_Load();
				return Item;
			}

			/// <summary>
			/// Stops the item and replaces its folder with a fresh copy of the template. The
			/// process is left stopped; Items_UpdateAndStart starts it afterwards.
			/// </summary>
			public TESNServer.TServerPool.TItem Items_Item_Update(string Name, bool flReloadItems)
			{
				TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor is updating ...");
				TESNServer.TServerPool.TItem Item;
				lock (this)
				{
					Item = Items_Item_Get(Name);
					if (Item == null) return Item;
					TNamedLock NamedLock = TNamedLock.Lock(Item.Lock_Name());
					try
					{
						Item.DoStop();
						String DestinationPath = Items_Folder() + "/" + Item.Name;
						Folder_Remove(DestinationPath);
						String SourcePath = Items_Folder() + "/" + Prototype_Item_Name;
						Folder_Copy(SourcePath, DestinationPath);
					}
					finally
					{
						NamedLock.Unlock();
					}
				}
				TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor is updated");
				if (flReloadItems) Items_Load();
				return Item;
			}

			/// <summary>
			/// Finds an item that is running and can be locked, starting from the round-robin
			/// cursor and cycling through the snapshot until one answers or 300 seconds pass.
			/// </summary>
			public String Items_NextFreeItem_ProcessRequest(String Request, ref bool flCancel)
			{
				TESNServer.TServerPool.TItem[] cItems = Items;
				int ItemsCount = cItems.Length;
				// With no loaded items there is nothing to cycle through, so the call fails at
				// once.
				if (ItemsCount == 0) throw new Exception("none of ESNProcessor found");
				int ItemIndex;
				lock (this)
				{
					// Taking the modulo first keeps the cursor valid after the item count shrinks:
					// with 3 items and cursor 4, item 1 is used and the cursor becomes 2.
					Items_Process_Index %= ItemsCount;
					ItemIndex = Items_Process_Index;
					Items_Process_Index += 1;
				}
				DateTime DT = DateTime.Now.AddSeconds(TESNServer.TServerPool.Items_NextFreeItem_ProcessRequest_Timeout);
				TESNServer.TServerPool.TItem Item;
				String Result;
				while (true)
				{
					// Cancellation is checked before each attempt, including the first.
					if (flCancel) throw new CancelException("ESNProcessor searching is cancelled");
					Item = cItems[ItemIndex];
					ItemIndex += 1;
					ItemIndex %= ItemsCount;
					// Passes 10 to TryLock so that an item busy with another request is passed
					// over instead of waited on.
					TNamedLock NamedLock = TNamedLock.TryLock(Item.Lock_Name(), 10);
					if (NamedLock != null)
					{
						try
						{
							// Items without a process (never started, failed or stopped) are
							// passed over.
							if (Item.IsStarted())
							{
								try
								{
									// A TimeoutException from the item (its connect failed even
									// after a restart) is swallowed so the loop moves on to the
									// next item; any other exception reaches the caller.
									Result = Item.ProcessRequest(Request, ref flCancel);
									TLog.Instance.WriteTrace("ESNServer.ServerPool.Item:" + Item.Name, Environment.NewLine + "--Request:" + Environment.NewLine + Request + Environment.NewLine + "--Response:" + Environment.NewLine + (Result.Length > 0 ? Result : "success"));
									break;
								}
								catch (TimeoutException) { }
							}
						}
						finally
						{
							NamedLock.Unlock();
						}
					}
					// The deadline is tested only after an attempt, so at least one item is always
					// tried; the request body itself can run longer than 300 seconds.
					if (DateTime.Now.Ticks > DT.Ticks) throw new TimeoutException("ESNProcessor searching timeout");
				}
				return Result;
			}

			/// <summary>
			/// One worker process: its folder, its port, the process handle, and simple usage
			/// counters.
			/// </summary>
			public class TItem
			{
				public const string Process_Name = "MiocService";
				public const string Process_ExeName = "MiocService.exe";
				public const string Server_Address = "127.0.0.1";
				/// <summary>
				/// Port is this base plus the folder number.
				/// </summary>
				public const int Server_Port_Base = 30000;

				public string Folder;
				public string Name;
				public int Port;
				/// <summary>
				/// Null whenever no process was started by this object or it has been stopped.
				/// </summary>
				private Process Process = null;
				/// <summary>
				/// Operations_Active counts requests in progress; Operations_Summary counts
				/// finished ones, whether they succeeded or not.
				/// </summary>
				public volatile int Operations_Active = 0;
				public volatile int Operations_Summary = 0;
				/// <summary>
				/// Set only by flActive_Update from a connection probe.
				/// </summary>
				public bool flActive = false;

				public TItem(string pFolder, string pName)
				{
					Folder = pFolder;
					Name = pName;
					// Folder "7" gives port 30007; a name that is not an integer makes
					// Convert.ToInt32 throw FormatException.
					Port = Server_Port_Base + Convert.ToInt32(Name);
				}

				public void Destroy()
				{
					Stop();
				}

				/// <summary>
				/// Names the lock that the pool and this item share, so the pool's TryLock and
				/// Start/Stop/Restart use the same lock.
				/// </summary>
				public string Lock_Name()
				{
					return "ESNProcessor#" + Name;
				}

				/// <summary>
				/// Starts the executable and polls its port until it accepts a connection, then
				/// sends Initialize. Callers take the named lock first; it does nothing if a
				/// process is already set.
				/// </summary>
				private void DoStart()
				{
					if (Process == null)
					{
						TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor is starting ...");
						Process = new Process();
						// On Linux the executable name has no ".exe" extension.
						Process.StartInfo.FileName = Folder + "/" + (TElviTro.IsOnLinux ? TESNServer.TServerPool.TItem.Process_Name : TESNServer.TServerPool.TItem.Process_ExeName);
						Process.StartInfo.WindowStyle = ProcessWindowStyle.Minimized;
						Process.Start();
						try
						{
							int ConnectTimeout = 1 * 60/*seconds*/;
							int ConnectPeriod = 20/*ms*/;
							// Up to 60 * 50 = 3000 probes, each waiting up to 20 ms to connect
							// plus a 20 ms sleep, so a silent process is given roughly one to two
							// minutes.
							for (int I = 0; I < ConnectTimeout * 50; Thread.Sleep(ConnectPeriod), I += 1)
								if (IsActive(ConnectPeriod))
								{
									// The item's own Initialize runs before returning, so a
									// started item has already answered one request.
									Initialize();
									TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor has started");
									return;
								}
							throw new Exception("could not start processor: " + Name);
						}
						catch (Exception)
						{
							// On any failure, including a failed Initialize, the process is killed
							// and the handle cleared, so IsStarted stays false and the pool passes
							// the item over.
							Process.Kill();
							Process.WaitForExit();
							Process = null;
							throw;
						}
					}
				}

				public void Start()
				{
					TNamedLock NamedLock = TNamedLock.Lock(Lock_Name());
					try
					{
						DoStart();
					}
					finally
					{
						NamedLock.Unlock();
					}
				}

				/// <summary>
				/// Stop and start happen under one hold of the named lock, so no request can reach
				/// the item in between.
				/// </summary>
				public void Restart()
				{
					TNamedLock NamedLock = TNamedLock.Lock(Lock_Name());
					try
					{
						DoStop();
						DoStart();
					}
					finally
					{
						NamedLock.Unlock();
					}
				}

				/// <summary>
				/// Takes no lock itself; Stop, Restart and the pool's remove/update take the named
				/// lock before calling it.
				/// </summary>
				public void DoStop()
				{
					if (Process != null)
					{
						TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor is stopping ...");
						Process.Kill();
						Process.WaitForExit();
						Process = null;
						TLog.Instance.WriteInfo("ESNServer.ServerPool.Item:" + Name, "processor has stopped");
					}
				}

				public void Stop()
				{
					TNamedLock NamedLock = TNamedLock.Lock(Lock_Name());
					try
					{
						DoStop();
					}
					finally
					{
						NamedLock.Unlock();
					}
				}

				/// <summary>
				/// Only checks that a handle is held, not that the process is still alive or
				/// listening.
				/// </summary>
				public bool IsStarted()
				{
					return Process != null;
				}

				/// <summary>
				/// Probes the port by connecting and disconnecting at once. Only a TimeoutException
				/// becomes false; other socket errors propagate.
				/// </summary>
				public bool IsActive(int Timeout)
				{
					try
					{
						Socket Connection = Connect(Timeout);
						try
						{
							return true;
						}
						finally
						{
							Disconnect(Connection);
						}
					}
					catch (TimeoutException)
					{
						return false;
					}
				}

				public void flActive_Update(int Timeout)
				{
					flActive = IsActive(Timeout);
				}

				/// <summary>
				/// Waits up to Timeout ms for the connect. A refused connection also leaves the
				/// socket unconnected, so it too ends as TimeoutException.
				/// </summary>
				private Socket Connect(int Timeout)
				{
					IPAddress serverAddr = IPAddress.Parse(TESNServer.TServerPool.TItem.Server_Address);
					IPEndPoint endPoint = new IPEndPoint(serverAddr, this.Port);
					Socket sock = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
					IAsyncResult Result = sock.BeginConnect(endPoint, null, null);
					Result.AsyncWaitHandle.WaitOne(Timeout, true);
					if (sock.Connected) sock.EndConnect(Result);
					else
					{
						sock.Close();
						throw new TimeoutException();
					}
					return sock;
				}

				/// <summary>
				/// Writes the descriptor value -1 before shutting down, ignoring any failure of
				/// that write, and always closes the socket.
				/// </summary>
				private void Disconnect(Socket Connection)
				{
					try
					{
						try
						{
							ItemsDataServer.ItemsDataServerDefines.Connection_WriteDescriptor(Connection, -1);
						}
						catch { }
						Connection.Shutdown(SocketShutdown.Both);
					}
					finally
					{
						Connection.Close();
					}
				}

				/// <summary>
				/// One framed exchange: a length descriptor and the UTF-8 request bytes, then a
				/// length descriptor and that many response bytes.
				/// </summary>
				public string ProcessRequest(string Request, ref bool flCancel)
				{
					try
					{
						int ConnectTimeout = (int)/*ms*/100;
						Socket Connection;
						try
						{
							// A 100 ms connect failure restarts the process once and retries; a
							// second failure throws TimeoutException to the pool.
							Connection = Connect(ConnectTimeout);
						}
						catch (TimeoutException)
						{
							Restart();
							Connection = Connect(ConnectTimeout);
						}
						try
						{
							Operations_Active += 1;
							Encoding enc = Encoding.UTF8;
							byte[] buff = enc.GetBytes(Request);
							ItemsDataServer.ItemsDataServerDefines.Connection_WriteDescriptor(Connection, buff.Length);
							ItemsDataServer.ItemsDataServerDefines.Connection_WriteData(Connection, buff);
							// 15 * 60 * 1000 = 900000 ms, so a reply may take up to 15 minutes;
							// flCancel is passed into the descriptor read.
							int ReceiveTimeout = (int)/*ms*/15 * 60 * 1000;
							int ResponseBufferLength = ItemsDataServer.ItemsDataServerDefines.Connection_ReadDescriptor(Connection, ReceiveTimeout, ref flCancel);
							// A zero or negative length returns an empty string, which callers
							// treat as a reply with no body.
							if (ResponseBufferLength > 0)
							{
								Byte[] ResponseBufferValue = new Byte[ResponseBufferLength];
								ItemsDataServer.ItemsDataServerDefines.Connection_ReadData(Connection, ResponseBufferValue, ReceiveTimeout);
								string Response = enc.GetString(ResponseBufferValue, 0, ResponseBufferValue.Length);
								return Response;
							}
							else return "";
						}
						finally
						{
							// Counters are updated after disconnect on both success and failure,
							// so Operations_Summary includes failed exchanges.
							Disconnect(Connection);
							Operations_Active -= 1;
							Operations_Summary += 1;
						}
					}
					catch (SocketException E)
					{
						TLog.Instance.WriteError("ESNServer.ServerPool.Item:" + Name, "socket exception: " + E.Message, E);
						throw;
					}
					catch (IOException E)
					{
						TLog.Instance.WriteError("ESNServer.ServerPool.Item:" + Name, "input/output exception: " + E.Message, E);
						throw;
					}
				}

				/// <summary>
				/// Same error envelope as TESNServer.DoProcessRequest: an "Exception" object with
				/// base64 UTF-8 "Text".
				/// </summary>
				private void Response_DoCheck(JsonDocument Response)
				{
					JsonElement jsonE;
					if (Response.RootElement.TryGetProperty("Exception", out jsonE))
					{
						int Code = Convert.ToInt32(jsonE.GetProperty("Code").ToString());
						string Text = Encoding.UTF8.GetString(Convert.FromBase64String(jsonE.GetProperty("Text").ToString()));
						throw new Exception(Text);
					}
				}
				/// <summary>
				/// An empty reply counts as success and is not parsed.
				/// </summary>
				private void Response_Check(String Response)
				{
					if (Response.Length > 0)
					{
						Response_DoCheck(JsonDocument.Parse(Response));
					}
				}

				/// <summary>
				/// Uses its own flCancel of false, so startup initialization cannot be cancelled by
				/// a caller.
				/// </summary>
				public void Initialize()
				{
					string Request = "{\"Type\": \"Initialize\"}";
					bool flCancel = false;
					String Response = ProcessRequest(Request, ref flCancel);
					Response_Check(Response);
				}
				public void Finalize(ref bool flCancel)
				{
					string Request = "{\"Type\": \"Finalize\"}";
					String Response = ProcessRequest(Request, ref flCancel);
					Response_Check(Response);
				}

				public int Check(int Code, ref bool flCancel)
				{
					string Request = "{\"Type\": \"Check\", " +
					"\"Code\": \"" + Code.ToString() + "\"}";
					String Response = ProcessRequest(Request, ref flCancel);
					// An empty reply maps to -1 instead of a parsed result.
					if (Response.Length == 0) return -1;
					else
					{
						JsonDocument Data = JsonDocument.Parse(Response);
						Response_DoCheck(Data);
						JsonElement jsonResult = Data.RootElement;
						jsonResult = jsonResult.GetProperty("Result");
						string OutStr = jsonResult.ToString();
						return Convert.ToInt32(OutStr);
					}
				}
			}
		}
	}
}

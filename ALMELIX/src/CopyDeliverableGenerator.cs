/*
 * Builds and saves copy-destination records for one subscriber in the current event.
 * GenerateDeliverable reads the copy settings from a user or computer subscriber and records the
 * substituted file names through SubstituteFileDeliverableName. It then fills in both destination
 * texts and formats each one with LocationFormatType, which encrypts FTP and SFTP locations
 * together with the decrypted account. Each record is passed to GenerateCopyFile, which saves it
 * only if its schedule allows and then registers it in ExecutionContext. CreatedDate should be set
 * before GenerateDeliverable runs, because every record and replaced file name is stamped with it.
 */
using MitaVel;
using GarbeTec;
using System.IO;
using System;
using TorroTec;
using KSDAO;

namespace ALMELIX
{
	public class CopyDeliverableGenerator : DeliverableGeneratorBase
	{
		/// <summary>
		/// Saves copy records and the replaced file-name values.
		/// </summary>
		private readonly CopyDAO copyDataAccess;
		private readonly SubscriberDAO _subscriberDAO;
		/// <summary>
		/// Stamped on each new CopyFile and on the replaced names; if never set it stays
		/// DateTime.MinValue.
		/// </summary>
		public DateTime CreatedDate { get; set; }
		private readonly string className;

		public CopyDeliverableGenerator() : base()
		{
			className = "CopyDeliverableGenerator";
			this.copyDataAccess = new CopyDAO(this.logger);
			this._subscriberDAO = new SubscriberDAO(this.logger);
		}

		public override void GenerateDeliverable(SubscriberBase subscriber)
		{
			var methodName = "GenerateDeliverable";
			this.logger.EntryMessage(className, methodName);
			try
			{
				// The type is compared exactly, so a subclass of either subscriber type matches no
				// branch, copy stays false and nothing is generated.
				var subscriberType = subscriber.GetType();
				var copy = false;
				int targetSection = 0;
				int targetId = 0;
				var copy1Type = string.Empty;
				var copy2Type = string.Empty;
				var copy1 = string.Empty;
				var copy2 = string.Empty;
				var ftpUsername1 = string.Empty;
				var ftpPassword1 = string.Empty;
				var ftpUsername2 = string.Empty;
				var ftpPassword2 = string.Empty;
				SubscriptionSchedule primaryCopy = new SubscriptionSchedule();
				SubscriptionSchedule secondaryCopy = new SubscriptionSchedule();

				// A user subscriber supplies its own target section and id; the computer branch
				// fixes the section at 0 and uses the computer's Id as the target.
				if (subscriberType == typeof(SubscriberUser))
				{
					copy = ((SubscriberUser)subscriber).Copy;
					targetSection = ((SubscriberUser)subscriber).TargetSection;
					targetId = ((SubscriberUser)subscriber).TargetId;
					copy1Type = ((SubscriberUser)subscriber).Copy1_Type;
					copy2Type = ((SubscriberUser)subscriber).Copy2_Type;
					copy1 = ((SubscriberUser)subscriber).Copy1;
					copy2 = ((SubscriberUser)subscriber).Copy2;
					primaryCopy = ((SubscriberUser)subscriber).PrimaryCopy;
					secondaryCopy = ((SubscriberUser)subscriber).SecondaryCopy;
				}
				else if (subscriberType == typeof(SubscriberComputer))
				{
					copy = ((SubscriberComputer)subscriber).Copy;
					targetSection = 0;
					targetId = ((SubscriberComputer)subscriber).Id;
					copy1Type = ((SubscriberComputer)subscriber).Copy1_Type;
					copy2Type = ((SubscriberComputer)subscriber).Copy2_Type;
					copy1 = ((SubscriberComputer)subscriber).Copy1;
					copy2 = ((SubscriberComputer)subscriber).Copy2;
					primaryCopy = ((SubscriberComputer)subscriber).PrimaryCopy;
					secondaryCopy = ((SubscriberComputer)subscriber).SecondaryCopy;
				}

				// When copy is false, including for an unrecognised subscriber type, the method
				// only logs its exit.
				if (subscriber != null && copy)
				{
					ftpUsername1 = subscriber.FTP_Username1;
					ftpPassword1 = subscriber.FTP_Password1;
					ftpUsername2 = subscriber.FTP_Username2;
					ftpPassword2 = subscriber.FTP_Password2;

					// This first record supplies the package id that is stored with the
					// substituted file names.
					var copyFile = this.GetNewCopyFile(targetSection, targetId);

					this.SubstituteFileDeliverableName(CreatedDate, copyFile.Package_Id);

					copy1 = ExecutionContext.SubstituteText(copy1, ExecutionContext.ResultDataSetIndex, -1);
					copy2 = ExecutionContext.SubstituteText(copy2, ExecutionContext.ResultDataSetIndex, -1);

					// When both destinations are blank, one record with status -1 is saved against
					// the primary schedule. Its placeholder location is non-empty, so
					// GenerateCopyFile does not skip it.
					if (string.IsNullOrWhiteSpace(copy1) && string.IsNullOrWhiteSpace(copy2))
					{
						copyFile.Status = -1;
						copyFile.Copy_Type = copy1Type;
						copyFile.Location = "Without location";
						copyFile.Description = "Copy subscriber does not have a location. Please review.";
						this.GenerateCopyFile(copyFile, primaryCopy);
						return;
					}

					// The primary destination uses the first type and the first account.
					copyFile.Copy_Type = copy1Type;
					copy1 = LocationFormatType(copy1Type, copy1, ftpUsername1, ftpPassword1);
					copyFile.Location = copy1;
					// The secondary destination gets its own CopyFile instance, so each save and
					// each entry in ExecutionContext.CopyFiles keeps its own values.
					this.GenerateCopyFile(copyFile, primaryCopy);

					// A second record is always built. If the formatted second location is empty,
					// GenerateCopyFile skips saving it.
					copyFile = this.GetNewCopyFile(targetSection, targetId);
					copyFile.Copy_Type = copy2Type;
					copy2 = LocationFormatType(copy2Type, copy2, ftpUsername2, ftpPassword2);
					copyFile.Location = copy2;
					this.GenerateCopyFile(copyFile, secondaryCopy);
				}
			}
			catch (System.Exception ex)
			{
				this.logger.Error(className, methodName, ex);
			}
			this.logger.ExitMessage(className, methodName);
		}

		/// <summary>
		/// Each record starts as new, incomplete, with status 0 and overwrite on. It takes its
		/// section from AppEvent and its package from the current execution context.
		/// </summary>
		private CopyFile GetNewCopyFile(int targetSection, int targetId)
		{
			var copyFile = new CopyFile
			{
				IsNew = true,
				Complete = false,
				Status = 0,
				Description = string.Empty,
				Target_Section = targetSection,
				Target = targetId,
				Section = AppEvent.Section,
				Section_Id = AppEvent.SectionID,
				Package_Id = this.ExecutionContext.CurrentPackage.Id,
				Copy_Reports = AppEvent.EventDefinition.CopyReports,
				Copy_Files = AppEvent.EventDefinition.CopyFiles,
				Overwrite = true,
				ModifiedBy = DB_USER,
				CreatedBy = DB_USER,
				CreateDate = CreatedDate
			};
			return copyFile;
		}
		/// <summary>
		/// Encrypt send location
		/// </summary>
		/// <param name="location">location to encrypt</param>
		/// <param name="ftpUsername">user name of service account</param>
		/// <param name="ftpPassword">password of service account</param>
		/// <returns></returns>
		private string LocationFormat(string location, string ftpUsername, string ftpPassword)
		{
			var methodName = "LocationFormat";
			logger.EntryMessage(className, methodName);
			string locationFormatted = location;
			try
			{
				locationFormatted = FileOperations.EncryptLocation(location, KSCrypt.DecryptUser(ftpUsername, false), KSCrypt.DecryptPassword(ftpPassword, false));
			}
			catch (System.Exception ex)
			{
				logger.Error(className, methodName, ex);
			}
			logger.ExitMessage(className, methodName);

			return locationFormatted;
		}
		/// <summary>
		/// Set formatted destination
		/// </summary>
		/// <param name="typeOfCopy">FTP,SFTP,COPY</param>
		/// <param name="location">Destination</param>
		/// <param name="ftpUsername">Destination user name</param>
		/// <param name="ftpPassword">Destination password</param>
		/// <returns></returns>
		private string LocationFormatType(string typeOfCopy, string location,string ftpUsername,string ftpPassword)
		{
			var methodName = "LocationFormatType";
			logger.EntryMessage(className, methodName);
			string locationFormatted = string.Empty;
			// A null type skips this check and is handled by the empty-type branch.
			if (typeOfCopy != null && typeOfCopy.ToUpper().Equals("COPY")) {
				locationFormatted = location;
			} else if (string.IsNullOrWhiteSpace(typeOfCopy)) {
				if (location.ToUpper().StartsWith("SFTP")) {
					typeOfCopy = "SFTP";
				} else if (location.ToUpper().StartsWith("FTP")) {
					typeOfCopy = "FTP";
				} else {
					typeOfCopy = "COPY";
					locationFormatted = location;
				}
			}
			// typeOfCopy is non-null here, since a null type was replaced above. A non-empty type
			// other than COPY, FTP or SFTP leaves the result empty.
			switch (typeOfCopy.ToUpper())
			{
				case "FTP":
					locationFormatted = LocationFormat(location, ftpUsername, ftpPassword);
					break;
				case "SFTP":
					locationFormatted = LocationFormat(location, ftpUsername, ftpPassword);
					break;

			}
			logger.ExitMessage(className, methodName);

			return locationFormatted;
		}
		/// <summary>
		/// Generate copy file record
		/// </summary>
		/// <param name="copyFile">CopyFile</param>
		/// <param name="subscriptionSchedule">Schedule of the destination</param>
		/// <returns>Registration record</returns>
		private int GenerateCopyFile(CopyFile copyFile, SubscriptionSchedule subscriptionSchedule)
		{
			var methodName = "GenerateCopyFile";
			int Result = 0;
			logger.EntryMessage(className, methodName);
			try
			{

				// Records without a location or schedule are skipped, and 0 is returned.
				if (!string.IsNullOrEmpty(copyFile.Location) && subscriptionSchedule != null)
				{
					// The record is saved only when both the day-of-week check and the time-of-day
					// check pass.
					if (ScheduleValidation.DayOfWeekIsAllowed(subscriptionSchedule) && ScheduleValidation.TimeOfDayIsAllowed(subscriptionSchedule))
					{
						Result = copyDataAccess.SaveUpdateCopyFileDetails(copyFile);
						logger.Debug(className, methodName, string.Format("Copy File with ID: {0} was generated.", Result));
						// Only a positive returned id counts as created; that case sets the
						// context flag and adds the record to ExecutionContext.CopyFiles.
						if (Result > 0)
						{
							ExecutionContext.CopyFileDeliverableCreated = true;
							ExecutionContext.CopyFiles.Add(copyFile);
						}
					}
					else
					{
						// GetCopyPath supplies the path text for this warning.
						logger.Warning(className, methodName, StringUtility.GetDeliverableMessageLog("Copy", ExecutionContext.Event.EventDefinition.Text, GetCopyPath(copyFile)));
					}
				}
				logger.ExitMessage(className, methodName);
			}
			catch (System.Exception ex)
			{
				logger.Error(className, methodName, ex);
			}
			logger.ExitMessage(className, methodName);
			return Result;
		}

		/// <summary>
		/// Matching is case-sensitive. For an FTP or SFTP record only the type name is returned,
		/// not its encrypted location; any other type returns the location itself.
		/// </summary>
		private string GetCopyPath(CopyFile copyFile)
		{
			string typeOfCopy;
			switch (copyFile.Copy_Type)
			{
				case "FTP":
					typeOfCopy = "FTP";
					break;
				case "SFTP":
					typeOfCopy = "SFTP";
					break;
				default:
					typeOfCopy = copyFile.Location;
					break;
			}

			return typeOfCopy;
		}

		/// <summary>
		/// Substitute file deliverable name
		/// </summary>
		/// <param name="createdDate"></param>
		/// <param name="packageId"></param>
		private void SubstituteFileDeliverableName(DateTime createdDate,int packageId)
		{
			var methodName = "SubstituteFileDeliverableName";
			logger.EntryMessage(className, methodName);
			try
			{
				int existedFileId = 0;
				string newValue = "";
				foreach (IDeliverable item in this.AppEvent.EventDefinition.Deliverables)
				{
					if (item.DeliverableType == DeliverableTypes.File)
					{
						// The as-cast result is used without a null check, so this relies on every
						// File-typed deliverable being a FileDeliverable.
						FileDeliverable file = item as FileDeliverable;
						foreach (var fileDefinition in file.Files)
						{
							existedFileId = fileDefinition.Id;
							newValue = ExecutionContext.SubstituteText(fileDefinition.FileName, ExecutionContext.ResultDataSetIndex, -1);
							copyDataAccess.InsertExistingReplacedValue(existedFileId, newValue, createdDate, packageId);
						}
						// Leaves the loop after the first File deliverable, so any later ones are
						// not processed.
						break;
					}
				}
			}
			catch (System.Exception ex)
			{
				// Errors are logged and not rethrown; values inserted before the failure remain.
				this.logger.Error(className, methodName, ex);
			}
			logger.ExitMessage(className, methodName);
		}
	}

}

/*
 * Models a formal document to be sent: its date, number, description, confidentiality, priority,
 * reference, file and owner, a numeric status, and two lists for notifications and signers. Fields
 * are filled by setters after the empty constructor and read by getters. The FD_STATUS_ constants
 * at the top supply the values used for status.
 */
using System;
using System.Collections;
using System.IO;
namespace DorlaRex.Domain
{

    public class FormalDocument
    {

        /// <summary>
        /// These are const, so their values are compiled into calling code; if a value changes
        /// here, callers only see it after they are rebuilt.
        /// </summary>
        public const int FD_STATUS_NOT_SENT = 0;
        public const int FD_STATUS_SIGNED_1 = 1;
        public const int FD_STATUS_SIGNED_2 = 2;
        public const int FD_STATUS_SENT = 100;
        public const int FD_STATUS_PEER_SIGNING_RECEIPT = 200;
        public const int FD_STATUS_RECEIVED_RECEIPT = 300;

        private DateTime date;

        private String number;

        private String description;

        private String confidentiality;

        private String priority;

        private String documentReference;

        /// <summary>
        /// A FileInfo only names a path; storing it does not open the file or check that it exists.
        /// </summary>
        private FileInfo fileToSend;

        private String entryOwner;

        /// <summary>
        /// A plain int with no range check, so any value is accepted. Its default of 0 equals
        /// FD_STATUS_NOT_SENT.
        /// </summary>
        private int status;

        /// <summary>
        /// An untyped ArrayList that is null until setNotificationList runs. The getter hands out
        /// the same list, so a caller who adds to it changes this document's list.
        /// </summary>
        private ArrayList notificationList;

        /// <summary>
        /// Follows the same rules as notificationList: null until set, and shared with callers
        /// rather than copied.
        /// </summary>
        private ArrayList signerList;

        public FormalDocument()
        {
            
        }

        public DateTime getDate()
        {
            return date;
        }

        public void setDate(DateTime date)
        {
            this.date = date;
        }

        public String getNumber()
        {
            return number;
        }

        public void setNumber(String number)
        {
            this.number = number;
        }

        public String getDescription()
        {
            return description;
        }

        public void setDescription(String description)
        {
            this.description = description;
        }

        public String getConfidentiality()
        {
            return confidentiality;
        }

        public void setConfidentiality(String confidentiality)
        {
            this.confidentiality = confidentiality;
        }

        public String getPriority()
        {
            return priority;
        }

        public void setPriority(String priority)
        {
            this.priority = priority;
        }

        public String getDocumentReference()
        {
            return documentReference;
        }

        public void setDocumentReference(String documentReference)
        {
            this.documentReference = documentReference;
        }

        public FileInfo getFileToSend()
        {
            return fileToSend;
        }

        public void setFileToSend(FileInfo fileToSend)
        {
            this.fileToSend = fileToSend;
        }

        public String getEntryOwner()
        {
            return entryOwner;
        }

        public void setEntryOwner(String entryOwner)
        {
            this.entryOwner = entryOwner;
        }

        public void setStatus(int status)
        {
            this.status = status;
        }

        public int getStatus()
        {
            return status;
        }

        public ArrayList getNotificationList()
        {
            return notificationList;
        }

        public void setNotificationList(ArrayList notificationList)
        {
            this.notificationList = notificationList;
        }

        public ArrayList getSignerList()
        {
            return signerList;
        }

        public void setSignerList(ArrayList signerList)
        {
            this.signerList = signerList;
        }
    }
}

/*
 * Abstract base for terminal protocol datagrams: it keeps the last parsed terminal event in the TE
 * struct and the last log entry in Log, and offers default build and parse methods for protocol
 * subclasses to override. The public ParseTE(string, byte[], DataTable, ...) is the entry point. A
 * byte buffer, if given, goes to the byte overload, and otherwise the string goes through
 * ParseTE(string, DataTable) to ParseTE(string). Every base parse method throws until a subclass
 * overrides it. The constructor calls TEClear, so TE starts with empty strings, a sentinel time
 * and a non-null TEExtended.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using RENBETIX.TService.TerminalLayer.Models.Dfc;
using TService;

namespace RENBETIX.TService.TerminalLayer.Models
{
	/// <summary>
	/// Zusammenfassung für TSDatagrammer.
	/// </summary>
	public abstract class TSDatagrammer : IDisposable
	{
		/// <summary>
		/// Holds the protocol name as text; subclasses overwrite it in their constructor.
		/// </summary>
		protected string _DeviceProtocol = TSTerminalProtocols.None.ToString();
        public string DeviceProtokollVersion = "1.0";
		public string ErrorMessage = "";
		/// <summary>
		/// List definitions keyed by list name, exposed through ListDefs; the setter replaces the
		/// whole dictionary rather than copying entries.
		/// </summary>
		protected Dictionary<string, ListStruct> listDefs = new Dictionary<string, ListStruct>();

        public TSDatagrammer()
		{
			this.TE = new TEStruct();
			TEClear();
		}
		
		public virtual void Dispose() 
		{
			// Clears the dictionary in place, so any other holder of the same reference obtained
			// through ListDefs also sees it empty.
			listDefs.Clear();
		}


        public struct LogStruct
        {
            public DateTime LogTime;
            public string LogMessage;
            public TSLogCategories LogCategory;
        }
        
        /// <summary>
        /// TE is a public field, not a property, so statements like TE.TEPIN = "" change the stored
        /// struct directly instead of a copy.
        /// </summary>
        public struct TEStruct
		{
			public string TECardCode;
			public string TEPIN;
			public int TEDeviceId; // Device.Id
			public int TEventType;
			public int TESubType;
			public DateTime TEventTime;
			public string TEParFG;
			public string TEParX;
			public int DoorNo;
			public int ReaderNo;
			public int? InputOutputNo;
			public string Extended1;
			public string Extended2;
			public string Extended3;
			public string Extended4;
			public string Extended5;
			public string Extended6;
			public Hashtable TEExtended;
		}

		public TEStruct TE;
		public LogStruct Log;
		public TSDeviceData DeviceData;

		/// <summary>
		/// A non-null byteBuffer takes priority and buf is ignored; the extra para values are not
		/// passed on to either overload.
		/// </summary>
		public void ParseTE(string buf, byte[] byteBuffer, DataTable structTable, params object[] para)
		{
            if (byteBuffer != null)
            {
                ParseTE(byteBuffer, structTable);
            }
            else
            {
                ParseTE(buf, structTable);
            }
		}

		public virtual void ParseTE(string buf, int pinLen, int pinPos)
		{
			throw new NotImplementedException();
		}
		
		public virtual void ParseLog(string buf)
		{
			throw new NotImplementedException();
		}
		
		public void TEClear()
		{
			TE.TECardCode = "";
			TE.TEPIN = "";
			TE.TEventType = 0;
			TE.TESubType = 0;
			// 1900-01-01 00:00:00 is the value meaning "no event time set"; LogClear uses the same
			// value.
			TE.TEventTime = new DateTime(1900,1,1,0,0,0);
			TE.TEParFG = "";
			TE.TEParX = "";
			TE.DoorNo = 0;
            TE.ReaderNo = 0;
            // Unlike DoorNo and ReaderNo, which reset to 0, the input/output number resets to
            // null.
            TE.InputOutputNo = null;
            TE.Extended1 = "";
			TE.Extended2 = "";
			TE.Extended3 = "";
			TE.Extended4 = "";
			TE.Extended5 = "";
			TE.Extended6 = "";
			// A new Hashtable on every clear keeps extended values of the previous event out of
			// the next one.
			TE.TEExtended = new Hashtable();
			TE.TEDeviceId = 0;
		}

		public void LogClear()
		{
			Log.LogTime = new DateTime(1900,1,1,0,0,0);
			Log.LogMessage = string.Empty;
			Log.LogCategory = TSLogCategories.Message;
		}

		/// <summary>
		/// Returns whichever presence state changed more recently: the G-prefixed state wins only
		/// if its timestamp is strictly later, so ties go to PresenceState. Example:
		/// GLastPresenceChange 10:00 and LastPresenceChange 09:00 give GPresenceState. If both
		/// timestamps are null, both stay at DateTime(0), and PresenceState (or 0) is returned.
		/// </summary>
		public int GetPresence(DataRow card)
		{
			int returnValue = 0;

			try
			{
			
				DateTime gdt = new DateTime(0);
				int iGPresence = 0;
				if(!card.IsNull("GPresenceState"))
				{
					// The direct cast requires the column to hold a boxed Int32; any other type
					// throws InvalidCastException, which the catch below enriches.
					iGPresence = (int)card["GPresenceState"];
				}
			
				if(!card.IsNull("GLastPresenceChange"))
				{
					gdt = (DateTime)card["GLastPresenceChange"];
				}
				
				DateTime dt = new DateTime(0);
				int iPresence = 0;
				if(!card.IsNull("PresenceState"))
				{
					iPresence = (int)card["PresenceState"];
				}
			
				if(!card.IsNull("LastPresenceChange"))
				{
					dt = (DateTime)card["LastPresenceChange"];
				}
			
				if(gdt > dt)
				{
					returnValue = iGPresence;
				}
				else
				{
					returnValue = iPresence;
				}
		

			}
			catch(Exception e)
			{
				// A null card makes the first IsNull call throw, which lands here; the card code
				// or a marker is added to the exception data before the rethrow, which keeps the
				// stack trace.
				if(card == null)
				{
					e.Data.Add("card==null", "Card");
				}
				else
				{
					if(card.Table.Columns.Contains("CardCode") && !card.IsNull("CardCode"))
					{
						e.Data[card["CardCode"].ToString()] = "Card";
					}
					else
					{
						e.Data.Add("card.CardCode==null", "Card");
					}
				}
				throw;
			}

			
			return returnValue;
		}

		public virtual string BuildCard(DataRow card, string firmwareVersion, Teletype teletype, out string id)
		{
			id = string.Empty;
			// Unless overridden, returns the fixed string "123" and an empty id.
			return "123";
		}
		
		public virtual string BuildAccountInfo(DataRow card, DataTable selectListEntries, out int lines)
		{
			lines = 0;
			return "";
		}
		
		public virtual string BuildDeviceData(DataTable dt)
		{
			return "";
		}

		public virtual ArrayList BuildDeviceData(DataSet ds, string firmwareVersion)
		{
			return new ArrayList();
		}

		public virtual ArrayList BuildAccessProfile(DataTable dt)
		{
			return new ArrayList();
		}
		
		public virtual ArrayList BuildDoorProfile(DataTable dt)
		{
			return new ArrayList();
		}

		public virtual ArrayList BuildHolidayProfile(DataTable dt, int refYear)
		{
			return new ArrayList();
		}

        public virtual string BuildListEntry(DataRow r, SortedDictionary<int, FieldStruct> fields, int lineCount)
		{
			return "";
		}
		
		public virtual string BuildEmptyListEntry(string listName, params object[] para)
		{
			return string.Empty;
		}
		
		public virtual object BuildList(string listName, params object[] para)
		{
			return "";
		}

        public virtual object BuildList(ListStruct list, params object[] para)
        {
            return "";
        }

        public Dictionary<string, ListStruct> ListDefs
        {
            get { return listDefs; }
            set { listDefs = value; }
        }

        /// <summary>
        /// Es wird durch Aufruf von ParseTE geprüft ob ein Buffer gegeben ist.
        /// Nachfolgend wird danach für die verschiedenen Protokolle entschieden welche Methode nun übergeben wird.
        /// Hier gehen wir hin wenn kein ByteBuffer eingegangen ist.
        /// </summary>
        /// <param name="buf"></param>
        /// <param name="structTable"></param>
        protected virtual void ParseTE(string buf, DataTable structTable)
        {
            ParseTE(buf);
        }

		/// <summary>
		/// Jeder Abkömmling sollte ParseTE implementieren
		/// </summary>
		/// <param name="byteBuffer"></param>
		/// <param name="structTable"></param>
        protected virtual void ParseTE(byte[] byteBuffer, DataTable structTable, params object[] para)
		{
			throw new NotImplementedException("Methode ParseTE nicht implementiert!!!");
		}

        /// <summary>
        /// es muss definiert werden welche PArameter für Parsebuf zur Verfügung stehen.
        /// string buf alleine kann nie ausreichend sein für alle potenziellen Buffer-Empfangsweisen.
        /// Neue ParseMethoden müssen deklariert werden
        /// </summary>
        /// <param name="buf"></param>
        protected virtual void ParseTE(string buf)
		{
			throw new NotImplementedException("Methode ParseTE nicht implementiert!!!");
		}

        /// <summary>
        /// Bit i adds 2^i, so index 0 is the least significant bit; bits 0 and 2 set give 1 + 4 =
        /// 5.
        /// </summary>
        protected long BitArray2Int64(BitArray barray)
		{
			long returnValue = 0;
			for(int i=barray.Length-1;i>=0;i--)
			{
				if(barray.Get(i))
				{
					returnValue = returnValue + (long) Math.Pow(2,i);
				}
			}
			return returnValue;
		}
	}
}

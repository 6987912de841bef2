/*
 * Event data for programming progress: which operation it concerns (TYPE_EVENT), how it ended
 * (TYPE_RESULT) and optional text. All three values are fixed at construction and exposed
 * read-only.
 */
using System;

namespace PIC32.USBUpgrade
{
	public enum TYPE_EVENT
	{
	   ReadDevice,
	   Programming,
	   Reading,
	   MessageProgramming,
	   MessageRecording,
	   LanguageVerify,
	   RemoteProgramming,
	   ClkReading,
	   ClkProgramming,
	   ReadLanguage
	};
	/// <summary>
	/// Outcome codes; Programmer maps the connection state left by its last step onto these.
	/// </summary>
	public enum TYPE_RESULT
	{
	   PortError,
	   TimeoutError,
	   Error,
	   DeviceError,
	   Ok
	};

    public class ProgEventArgs : EventArgs
	{
		private String m_Description;
		private TYPE_EVENT m_TypeEvent;
		private TYPE_RESULT m_TypeResult;

		public ProgEventArgs(TYPE_EVENT type_event, TYPE_RESULT type_result, String description)
		{
			m_TypeEvent = type_event;
			m_Description = description;
			m_TypeResult = type_result;
		}
		
		/// <summary>
		/// Without a description, Description is the empty string rather than null.
		/// </summary>
		public ProgEventArgs(TYPE_EVENT type_event, TYPE_RESULT type_result)
		{
			m_TypeEvent = type_event;
			m_TypeResult = type_result;
			m_Description = "";
		}
		
		public TYPE_EVENT TypeEvent
		{
			get
			{
				return m_TypeEvent;
			}
		}
		
		public TYPE_RESULT TypeResult
		{
			get
			{
				return m_TypeResult;
			}
		}
		
		public String Description
		{
			get
			{
				return m_Description;
			}
		}
	}
}

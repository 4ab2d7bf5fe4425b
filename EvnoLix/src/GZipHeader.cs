/// <summary>
/// Header information for the GZip file format.
/// </summary>
internal class GZipHeader
{
	/// <summary>
	/// Mutable until Freeze, after which every setter throws. Fields are never null: the
	/// constructor and the setters replace null with empty values.
	/// </summary>
	bool m_isTextFile = false;
	bool m_hasHeaderChecksum = false;
	/// <summary>
	/// The default is the time this object was created; it becomes MTIME if never set.
	/// </summary>
	System.DateTime m_lastWriteDateTime = System.DateTime.Now;
	byte[] m_extraHeaderBuffer = new byte[0];
	string m_fileName = string.Empty;
	string m_comment = string.Empty;
	bool m_isUnmodifiable = false;

	#region Public Constructors

	/// <summary>
	/// Create new GZipHeader initialized to 0.
	/// </summary>
	public GZipHeader()
	{
	}
	/// <summary>
	/// Create new GZipHeader initialized with data.
	/// </summary>
	public GZipHeader(bool isTextFile, bool hasHeaderChecksum, System.DateTime lastWriteDateTime, byte[] extraHeader, string fileName, string comment)
	{
		m_isTextFile = isTextFile;
		m_hasHeaderChecksum = hasHeaderChecksum;
		m_lastWriteDateTime = lastWriteDateTime;
		// Null arguments keep the empty defaults rather than storing null.
		if (null != extraHeader)
		{
			m_extraHeaderBuffer = extraHeader;
		}
		if (null != fileName)
		{
			m_fileName = fileName;
		}
		if (null != comment)
		{
			m_comment = comment;
		}
	}
	/// <summary>
	/// Create new GZipHeader using template.
	/// </summary>
	public GZipHeader(GZipHeader template) : this(template.IsTextFile, template.HasHeaderChecksum, template.LastWriteDateTime, template.ExtraHeader, template.FileName, template.Comment)
	{
	}

	#endregion

	#region Public Properties

	/// <summary>
	/// IsTextFile flag from header
	/// </summary>
	public bool IsTextFile
	{
		get
		{
			return m_isTextFile;
		}
		set
		{
			ThrowIfUnmodifiable();
			m_isTextFile = value;
		}
	}

	/// <summary>
	/// HasHeaderChecksum flag from header
	/// </summary>
	public bool HasHeaderChecksum
	{
		get
		{
			return m_hasHeaderChecksum;
		}
		set
		{
			ThrowIfUnmodifiable();
			m_hasHeaderChecksum = value;
		}
	}

	/// <summary>
	/// LastWriteDateTime from header
	/// </summary>
	public System.DateTime LastWriteDateTime
	{
		get
		{
			return m_lastWriteDateTime;
		}
		set
		{
			ThrowIfUnmodifiable();
			m_lastWriteDateTime = value;
		}
	}

	/// <summary>
	/// Extra header data described in the header
	/// </summary>
	public byte[] ExtraHeader
	{
		get
		{
			// Returns the stored array itself, so Freeze does not stop its elements from being
			// changed.
			return m_extraHeaderBuffer;
		}
		set
		{
			ThrowIfUnmodifiable();
			if (null == value)
			{
				m_extraHeaderBuffer = new byte[0];
			}
			else
			{
				m_extraHeaderBuffer = value;
			}
		}
	}

	/// <summary>
	/// FileName from header
	/// </summary>
	public string FileName
	{
		get
		{
			return m_fileName;
		}
		set
		{
			ThrowIfUnmodifiable();
			if (null == value)
			{
				m_fileName = string.Empty;
			}
			else
			{
				m_fileName = value;
			}
		}
	}

	/// <summary>
	/// Comment from header
	/// </summary>
	public string Comment
	{
		get
		{
			return m_comment;
		}
		set
		{
			ThrowIfUnmodifiable();
			if (null == value)
			{
				m_comment = string.Empty;
			}
			else
			{
				m_comment = value;
			}
		}
	}

	#endregion

	#region Internal Methods
	
	/// <summary>
	/// Marks this object as unmodifiable.
	/// </summary>
	internal void Freeze()
	{
		// One-way: nothing in this class clears the flag.
		m_isUnmodifiable = true;
	}

	#endregion

	#region Private Methods

	/// <summary>
	/// Checks the object to insure that is still modifiable.
	/// </summary>
	/// <exception cref="System.InvalidOperationException">The object is no longer modifiable.</exception>
	private void ThrowIfUnmodifiable()
	{
		if (m_isUnmodifiable)
		{
			throw new System.InvalidOperationException("An attempt was made to modify the header. Once data is written to the GZipCompressedStream, the header cannot be modified.");
		}
	}

	#endregion
}

/*
 * Progress record for one upload, shared between the reading request and status polls.
 */
using System;

internal class UploadStatus {
	public int ContentLength;

	public int UploadedLength;
	
	public bool Finish;

	public bool Disconnect;

	public bool Intercept;

	public DateTime Start=DateTime.Now;

	public string Error;
}

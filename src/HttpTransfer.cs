/*
 * Holds the state of one HTTP transfer: request, response, response stream, read buffer,
 * accumulated text, progress callback and completion flag. It performs no I/O itself; callers fill
 * and read these values through the accessors.
 */
using System;
using System.IO;
using System.Net;
using System.Text;

public sealed class HttpTransfer
{
	private int bufferSize;

	private StringBuilder content;

	private byte[] buffer;

	private HttpWebRequest request;

	private HttpWebResponse response;

	private Stream stream;

	private Action<string, bool> progressCallback;

	private bool completed;

	public HttpTransfer()
	{
		// The buffer is sized from bufferSize, so that value is set first. bufferSize has no
		// public setter, and GetBufferSize keeps returning 1024 even if SetBuffer later installs
		// an array of another length.
		SetBufferSize(1024);
		SetBuffer(new byte[GetBufferSize()]);
		SetContent(new StringBuilder());
		SetRequest(null);
		SetStream(null);
		SetCompleted(value: false);
	}

	public int GetBufferSize()
	{
		return bufferSize;
	}

	private void SetBufferSize(int value)
	{
		bufferSize = value;
	}

	public StringBuilder GetContent()
	{
		return content;
	}

	public void SetContent(StringBuilder value)
	{
		content = value;
	}

	public byte[] GetBuffer()
	{
		return buffer;
	}

	public void SetBuffer(byte[] value)
	{
		buffer = value;
	}

	public HttpWebRequest GetRequest()
	{
		return request;
	}

	public void SetRequest(HttpWebRequest value)
	{
		request = value;
	}

	public HttpWebResponse GetResponse()
	{
		return response;
	}

	public void SetResponse(HttpWebResponse value)
	{
		response = value;
	}

	public Stream GetStream()
	{
		return stream;
	}

	public void SetStream(Stream value)
	{
		stream = value;
	}

	public Action<string, bool> GetProgressCallback()
	{
		return progressCallback;
	}

	public void SetProgressCallback(Action<string, bool> value)
	{
		progressCallback = value;
	}

	public bool IsCompleted()
	{
		return completed;
	}

	public void SetCompleted(bool value)
	{
		completed = value;
	}
}

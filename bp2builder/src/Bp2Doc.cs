/*
 * Abstract base for a file-backed document. It keeps one location string with backslashes turned
 * into forward slashes, and derives the file name, directory, extension and stem from it on every
 * read. Changing the location raises a dirty flag, which callers and subclasses clear after Load
 * or Save. Errors go to an optional printer, and equality and hashing both compare locations
 * case-insensitively, so the two stay consistent in hashed collections.
 */
using System;

namespace bp2builder
{
	public abstract class Bp2Doc
	{
		public enum DocTypes
		{
			Source,
			Module,
			Project,
			Any
		}
		public	Bp2Doc()
		{
			_docType = DocTypes.Any;
		}
		#region public properties
		public string FileName
		{
			get
			{
				if (_location == null || _location.Length == 0) 
					return "";
				// "C:/prj/a.bpp" gives "a.bpp". A trailing slash, as in "C:/prj/", fails the
				// second test and the whole location is returned.
				int i = _location.LastIndexOf('/');
				if (i >= 0 && i < (_location.Length - 1))
					return _location.Substring( i + 1 );
				return _location;
			}
		}
		public string FileDir
		{
			get
			{
				if (_location == null || _location.Length == 0) 
					return "";
				int i = _location.LastIndexOf('/');
				// "C:/prj/a.bpp" gives "C:/prj". A location with no slash gives "".
				if (i >= 0 && i < (_location.Length - 1))
					return _location.Substring( 0, i );
				return "";
			}
		}
		public string Extension
		{
			get
			{
				string fn = FileName;
				int i = fn.LastIndexOf('.');
				// "a.tar.gz" gives "gz", while "a." and "a" both give "".
				if (i < 0 || i == (fn.Length - 1))
					return "";
				return fn.Substring( i + 1 );
			}
		}
		public string ShortName
		{
			get
			{
				string fn = FileName;
				int i = fn.LastIndexOf('.');
				if (i < 0)
					return fn;
				return fn.Substring( 0, i );
			}
		}
		public string Location
		{
			get
			{
				if (_location == null) 
					return "";
				return _location;
			}
			set
			{
				// The comparison runs before normalizing, so assigning "a\\b" over a stored "a/b"
				// still marks the document changed.
				if (_location != value)
					Changed = true;
				_location = value;
				if (_location != null)
					_location = _location.Replace('\\', '/');
			}
		}
		public virtual bool Changed
		{
			get
			{
				return _changed;
			}
			set
			{
				_changed = value;
			}
		}
		#endregion public properties
		#region public interface
		public abstract bool Save();
		public abstract bool Load();
		public override string ToString()	{	return FileName;	}
		public override bool Equals(object obj)
		{
			Bp2Doc doc = obj as Bp2Doc;
			if (doc == null)		return false;
			return doc.Location.ToLower() == Location.ToLower();
		}
		public override int GetHashCode()	{	return Location.ToLower().GetHashCode();	}
		#endregion public interface
		#region protected parts
		private string _location	= "";
		private DocTypes					_docType;
		public Bp2Doc.DocTypes DocType
		{
			get
			{
				return _docType;
			}
			set
			{
				_docType = value;
			}
		}
		#region Other
		// do not show message box, use this printer instead
		private bp2builder.InterOp.Bp2Printer _errorPrinter	= null;
		public bp2builder.InterOp.Bp2Printer ErrorPrinter
		{
			get
			{
				return _errorPrinter;
			}
			set
			{
				_errorPrinter = value;
			}
		}
		private bool		_changed = false;

		// implementation should rename the document as well
		public virtual bool Rename(string newFileName)
		{
			// Only the stored path changes; the file on disk is not moved. The new name goes into
			// the current directory with any leading slash dropped, and an existing file at the
			// target makes it return false.
			if (newFileName == null || newFileName == "")
				return false;
			string path = FileDir;
			if (path != "")
				path += "/";
			newFileName = newFileName.Replace('\\', '/');
			if (newFileName.StartsWith("/"))
				path += newFileName.Substring(1);
			else
				path += newFileName;
			if (System.IO.File.Exists(path))
				return false;
			Location = path;
			return true;
		}
		#endregion Other
		#endregion protected parts
		#region internal
		public void ReportError(string msg)
		{
			// Without a printer the message is dropped.
			if (_errorPrinter != null)
				_errorPrinter.DoPrint(msg);
		}
		#endregion internal
	}
}

using System;

namespace PeltaRo.Logging;
/// <summary>
/// Disposable, so buffered output can be released when logging ends.
/// </summary>
public interface ILogger : IDisposable
{
     void Log(Message message);
     /// <summary>
     /// Overload that also carries the exception that was raised.
     /// </summary>
     void Log(Message message, Exception e);
}


public interface IProgress
{
    void StartUnit(string unitName);
    void CompleteUnit(string unitName);
    /// <summary>
    /// Reports progress as a percentage of units completed.
    /// </summary>
    int GetPercentComplete();
}

/// <summary>
/// Listed from least to most severe, so filtering can compare levels by order.
/// </summary>
public enum Severity
{
    ///<summary>
    ///Debug message
    ///</summary>
    Debug,
    ///<summary>
    ///Advisory message
    ///</summary>
    Advisory,
    ///<summary>
    ///Informational message
    ///</summary>
    Info,
    ///<summary>
    ///Warning message
    ///</summary>
    Warning,
    ///<summary>
    ///Error message
    ///</summary>
    Error,
    ///<summary>
    ///Critical error message
    ///</summary>
    Critical
}

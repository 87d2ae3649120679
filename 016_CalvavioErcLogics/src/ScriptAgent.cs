/*
 * Runs one logic component's JavaScript in a Jint engine and exposes host functions bound to
 * static ScriptFunctionWrapper methods. Init executes the whole script once. After that, each
 * lifecycle method sets the wrapper context to the task title and function name, invokes the
 * script function of that name, and then calls ScriptFunctionWrapper.ExecuteCommands. Any
 * exception from the engine is logged and marks the script inactive. While inactive, callbacks are
 * skipped and the boolean queries return fixed defaults.
 */
using Jint;
using static Calvavio.ErcLogics.ScriptAgent;

namespace Calvavio.ErcLogics;

internal class ScriptAgent : IDisposable
{
    public LogicComponent Task => _task;

    private readonly LogicComponent _task;    
    private readonly Engine _engine;
    /// <summary>
    /// Starts true and only a successful Init clears it; any caught exception sets it again, so one
    /// error disables every later callback.
    /// </summary>
    private bool _scriptInactive;
    private bool _disposedValue;

    public ScriptAgent(LogicComponent task)
    {
        _scriptInactive = true;
        _task = task;
        // AllowClr lets script code reach .NET types in addition to the values registered below.
        _engine = new Engine(cfg => cfg.AllowClr());
        // Each name becomes a global script function bound to a ScriptFunctionWrapper method.
        // Every Action here takes a string and a double first, and the delegate's parameter types
        // decide how Jint converts the script's arguments.
        _engine.SetValue("setActive", new Action<string, double>(ScriptFunctionWrapper.SetActive));
        _engine.SetValue("setInactive", new Action<string, double>(ScriptFunctionWrapper.SetInactive));
        _engine.SetValue("setValue", new Action<string, double, int>(ScriptFunctionWrapper.SetValue));
        _engine.SetValue("setVariable", new Action<string, double, string>(ScriptFunctionWrapper.SetVariable));
        _engine.SetValue("pulse", new Action<string, double, double>(ScriptFunctionWrapper.Pulse));
        _engine.SetValue("pulseTrain", new Action<string, double, double, double>(ScriptFunctionWrapper.PulseTrain));
        _engine.SetValue("setPercentage", new Action<string, double, double>(ScriptFunctionWrapper.SetPercentage));
        _engine.SetValue("transitionPercentage", new Action<string, double, double, double>(ScriptFunctionWrapper.TransitionPercentage));
        _engine.SetValue("setLightByte", new Action<string, double, int?, double?, double>(ScriptFunctionWrapper.SetLightByte));
        _engine.SetValue("transitionLightByte", new Action<string, double, int?, double?, double, double>(ScriptFunctionWrapper.TransitionLightByte));
        _engine.SetValue("setLight", new Action<string, double, int?, double?, double?>(ScriptFunctionWrapper.SetLight));
        _engine.SetValue("transitionLight", new Action<string, double, int?, double?, double?, double>(ScriptFunctionWrapper.TransitionLight));
        _engine.SetValue("playPatternByte", new Action<string, double, string, bool, double, double>(ScriptFunctionWrapper.PlayPatternByte));
        _engine.SetValue("playPattern", new Action<string, double, string, bool, double, double>(ScriptFunctionWrapper.PlayPattern));
        _engine.SetValue("playMedia", new Action<string, double, string, double, double?, bool>(ScriptFunctionWrapper.PlayMedia));
        _engine.SetValue("stopMedia", new Action<string, double, double?, double>(ScriptFunctionWrapper.StopMedia));
        _engine.SetValue("showImage", new Action<string, double, string>(ScriptFunctionWrapper.ShowImage));
        _engine.SetValue("showView", new Action<string, double>(ScriptFunctionWrapper.ShowView));
        _engine.SetValue("fadeVolume", new Action<string, double, double, double>(ScriptFunctionWrapper.FadeVolume));
        _engine.SetValue("showText", new Action<string, double, string>(ScriptFunctionWrapper.ShowText));
        _engine.SetValue("hide", new Action<string, double>(ScriptFunctionWrapper.Hide));
        _engine.SetValue("setDuckingLevel", new Action<string, double, double>(ScriptFunctionWrapper.SetDuckingLevel));
        _engine.SetValue("enableInput", new Action<string, double, string, double?>(ScriptFunctionWrapper.EnableInput));
        _engine.SetValue("disableInput", new Action<string, double>(ScriptFunctionWrapper.DisableInput));
        _engine.SetValue("launchOperation", new Action<string, double, int, double>(ScriptFunctionWrapper.LaunchOperation));
        _engine.SetValue("cancelOperation", new Action<string, double>(ScriptFunctionWrapper.CancelOperation));
        _engine.SetValue("lock", new Action<string, double>(ScriptFunctionWrapper.Lock));
        _engine.SetValue("unlock", new Action<string, double>(ScriptFunctionWrapper.Unlock));
        _engine.SetValue("switchOn", new Action<string, double>(ScriptFunctionWrapper.SwitchOn));
        _engine.SetValue("switchOff", new Action<string, double>(ScriptFunctionWrapper.SwitchOff));
        _engine.SetValue("playScene", new Action<string, double, string>(ScriptFunctionWrapper.PlayScene));
        _engine.SetValue("execute", new Action<string, double, string>(ScriptFunctionWrapper.Execute));
        // The only binding that returns a value to the script; all others are actions.
        _engine.SetValue("getState", new Func<string, object>(ScriptFunctionWrapper.GetState));
        // Exposed as an object so that scripts can write console.log, which reaches
        // ScriptConsole.log.
        _engine.SetValue("console", new ScriptConsole());
    }

    /// <summary>
    /// Disposes the engine on the explicit Dispose path only; a second call does nothing because
    /// _disposedValue is already set.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (!_disposedValue)
        {
            if (disposing)
            {
                _engine.Dispose();
            }
            _disposedValue = true;
        }
    }

    public void Dispose()
    {
        Dispose(disposing: true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Initializes the Javascript interpreter with script
    /// </summary>
    public void Init()
    {
        // Set before Execute, so host functions called while top-level script code runs see this
        // task title and the initialization label.
        ScriptFunctionWrapper.SetContext(_task.Title, "initialization");
        try
        {
            // Running the script defines its global functions such as onReset and onActivate,
            // which the later Invoke calls look up by name.
            _engine.Execute(_task.Script);
            _scriptInactive = false;
        }
        catch (Exception ex)
        {
            // After a failed initialization, Reset, Activate and OnEvent log a not-operational
            // error and return. OnTimeTick returns silently, IsSolved and IsFinished report true,
            // and IsReady reports false.
            _scriptInactive = true;
            var errorMessage = $"Error in script agent initialization. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}", errorMessage);
        }
    }
    /// <summary>
    /// Resets the script
    /// </summary>
    public void Reset()
    {
        string func = "onReset";
        // This early return logs through IsScriptInactive on every call, unlike the silent check
        // in OnTimeTick.
        if (IsScriptInactive(func)) return;
        ScriptFunctionWrapper.SetContext(_task.Title, func);

        try
        {
            // Jint looks up onReset as a global; if it is missing or not a function the call
            // throws, and the catch disables the script.
            _engine.Invoke(func);
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        // Outside the try, so it runs after both a successful call and a caught error.
        ScriptFunctionWrapper.ExecuteCommands();
    }
    /// <summary>
    /// Triggers the Javascripts activate method (onActivate)
    /// </summary>
    public void Activate()
    {
        string func = "onActivate";
        if (IsScriptInactive(func)) return;
        ScriptFunctionWrapper.SetContext(_task.Title, func);

        try
        {
            _engine.Invoke(func);
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();

    }
    /// <summary>
    /// Triggers the Javascripts timer method (onTimeTick)
    /// </summary>
    /// <param name="ms"></param>
    public void OnTimeTick(int ms)
    {
        // Checked directly rather than through IsScriptInactive, so a disabled script does not
        // write an error on every tick.
        if (_scriptInactive) return;
        string func = "onTimeTick";
        ScriptFunctionWrapper.SetContext(_task.Title, func);

        try
        {
            // ms is the script's single argument. ScriptAgentManager supplies the milliseconds
            // elapsed since its time base.
            _engine.Invoke(func, ms);
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();
    }
    /// <summary>
    /// Triggers the Javascripts event method (onEvent)
    /// </summary>
    /// <param name="objectId"></param>
    /// <param name="value"></param>
    /// <param name="ms"></param>
    public void OnEvent(string objectId, object value, int ms)
    {
        string func = "onEvent";
        if (IsScriptInactive(func)) return;
        ScriptFunctionWrapper.SetContext(_task.Title, func);

        try
        {
            // The script receives onEvent(objectId, value, ms); value is passed as object and Jint
            // converts it.
            _engine.Invoke(func, objectId, value, ms);
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();
    }
    /// <summary>
    /// Triggers the Javascripts method that decides if the script is solved
    /// </summary>
    /// <returns>true if solved</returns>
    public bool IsSolved()
    {
        // An inactive script counts as solved.
        if (_scriptInactive) return true;
        string func = "isSolved";
        ScriptFunctionWrapper.SetContext(_task.Title, func);
        // Stays false if the call throws, so a failing isSolved reports false once; later calls
        // return true because the flag is now set.
        bool result = false;

        try
        {
            // AsBoolean requires a JavaScript boolean. Any other return, such as undefined, throws
            // and is handled like a script error.
            result = _engine.Invoke(func).AsBoolean();
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();
        return result;
    }
    /// <summary>
    /// Triggers the Javascripts method that decides if the script has finished
    /// </summary>
    /// <returns>true if finished</returns>
    public bool IsFinished()
    {
        if (_scriptInactive) return true;
        string func = "isFinished";
        ScriptFunctionWrapper.SetContext(_task.Title, func);
        // Same pattern as IsSolved: false on the failing call, then true on every later call.
        bool result = false;

        try
        {
            result = _engine.Invoke(func).AsBoolean();
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();
        return result;
    }
    /// <summary>
    /// Triggers the Javascripts method that decides if the script is ready to start
    /// </summary>
    /// <returns>true if ready</returns>
    public bool IsReady()
    {
        // The opposite default from IsSolved and IsFinished: an inactive script is never ready.
        if (_scriptInactive) return false;
        string func = "isReady";
        ScriptFunctionWrapper.SetContext(_task.Title, func);
        bool result = false;

        try
        {
            var x = _engine.Invoke(func);
            result = x.AsBoolean();
        }
        catch (Exception ex)
        {
            _scriptInactive = true;
            var errorMessage = $"Error in script agent function. Message: {ex.Message}";
            LogicLogger.LogError($"Script: {_task.Title}.{func}", errorMessage);
        }
        ScriptFunctionWrapper.ExecuteCommands();
        return result;
    }

    /// <summary>
    /// Used by Reset, Activate and OnEvent. While the script is inactive it logs on every call and
    /// returns true, so the caller skips the invoke.
    /// </summary>
    private bool IsScriptInactive(string function)
    {
        if(_scriptInactive)
        {
            LogicLogger.LogError($"Script: {_task.Title}.{function}", "Script is not operational, check for initialization errors in the log.");
            return true;
        }
        return false;
    }

    /// <summary>
    /// Public, with a lowercase log method, so the script can call it as console.log.
    /// </summary>
    public class ScriptConsole
    {
        public void log(params object?[] args)
        {
             // Arguments are joined with single spaces and a null becomes an empty element, e.g.
             // console.log("a", null, 3) sends "a  3".
             ScriptFunctionWrapper.ConsoleLog(string.Join(" ", args.Select(a => a?.ToString())));
        }
    }
}

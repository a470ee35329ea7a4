/*
 * Maps toolbar shortcut names to key-input plans serialised as JSON elements. Each plan is a "key"
 * object naming the key plus any modifier flags, and an unknown name throws ArgumentException.
 */
using System.Text.Json;

namespace RemoteSupport2528;
static class ToolbarShortcuts
{
    /// <summary>
    /// Modifier flags a plan lacks are absent rather than false, so GetProperty on them throws
    /// KeyNotFoundException.
    /// </summary>
    internal static JsonElement Create(string name)=>JsonSerializer.SerializeToElement<object>(name switch
    {
        "desktop"=>new{type="key",key="d",win=true},
        "start"=>new{type="key",key="Meta"},
        "explorer"=>new{type="key",key="e",win=true},
        "run"=>new{type="key",key="r",win=true},
        "taskmanager"=>new{type="key",key="Escape",ctrl=true,shift=true},
        "alt-tab"=>new{type="key",key="Tab",alt=true},
        "system"=>new{type="key",key="Pause",win=true},
        "task-view"=>new{type="key",key="Tab",win=true},
        "printscreen"=>new{type="key",key="PrintScreen",alt=true},
        _=>throw new ArgumentException("지원하지 않는 단축키입니다.")
    });
}

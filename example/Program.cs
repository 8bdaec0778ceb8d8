/*
 * Builds a player observable and a level derived from its score, prints each change of both from
 * two loops running at once, and applies three updates. It then waits for both observables to go
 * idle, cancels the loops and awaits their end.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Google.Play.Games.Observables;
using Google.Protobuf;

// A state type of the caller's own: deep-cloneable, so MutableProtoObservable can hand out copies to mutate.
var player = new MutableProtoObservable<Player>(new Player { Name = "Ada", Score = 0 });
// Integer division: scores 0, 40 and 120 give levels 0, 0 and 1.
var level = player.Map(state => state.Score / 100, skipEquals: true);

using var stop = new CancellationTokenSource();
// Not awaited: the loop runs until its first pause and hands back its task, so updates below can
// run while it listens.
var changes = PrintAsync("player", player.AllChangesAsync(stop.Token), state => $"{state.Name} {state.Score}");
var levels = PrintAsync("level", level.AllChangesAsync(stop.Token), value => value.ToString());

player.Commit(new Player { Name = "Ada", Score = 40 });
using (player.Mutate(out var state))
    state.Score += 80;
player.Mutate(state => { state.Name = "Ada L."; return true; });

// Both observables are waited on until idle, so the loops have taken every change before
// cancellation ends them.
await player.ForTests.WaitUntilIdleAsync();
await level.ForTests.WaitUntilIdleAsync();
stop.Cancel();
await Task.WhenAll(changes, levels);

static async Task PrintAsync<T>(string name, AsyncStateChangeEnumerable<T> changes, Func<T, string> show)
{
    var first = true;
    await foreach (var (previous, current) in changes)
    {
        // The first item prints only its current value; every later one prints previous ->
        // current.
        Console.WriteLine(first ? $"{name}: {show(current)}" : $"{name}: {show(previous)} -> {show(current)}");
        first = false;
    }
}

sealed class Player : IDeepCloneable<Player>
{
    public string Name { get; set; }
    public int Score { get; set; }
    public Player Clone() => new Player { Name = Name, Score = Score };
}

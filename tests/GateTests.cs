/*
 * Builds one gate from the GameController's gate template in a scene holding only Bootstrap, then
 * checks the clone's three orbs, its letter in lane 2, distinct letters in the other lanes and the
 * orb texts.
 */
using System.Linq;
using UnityEngine;
using Xunit;

public class GateTests : GameTest
{
    [Fact]
    public void GateTemplateClonedAndBuiltHoldsTheLetterInItsLaneAndDistinctOthers()
    {
        Driver.RegisterScene("BootstrapOnly", () => new GameObject("Bootstrap").AddComponent<Bootstrap>());
        Driver.Start("BootstrapOnly");
        var gc = Find<GameController>();

        var gate = Object.Instantiate(gc.gatePrefab, gc.gatesRoot, false);
        gate.Build(3, 2, 'К', c => c != 'К');
        Driver.Frame(Dt);

        Assert.Equal(3, gate.orbs.Count);
        Assert.Equal('К', gate.letters[2]);
        Assert.Equal(3, gate.letters.Distinct().Count());
        Assert.All(gate.orbs, o => Assert.Same(gate.lettersRoot, o.transform.parent));
        Assert.Equal(gate.letters.Select(c => c.ToString()), gate.orbs.Select(o => o.tmp3D.text));
        // Building the clone leaves the template's orb list empty.
        Assert.Empty(gc.gatePrefab.orbs);
    }
}

/*
 * Lists the kinds of plot and the stages a plot can be in.
 */
using Ancient.Crime;

namespace Ancient.Enemies
{
    public enum PlotKind { Slander, Lawsuit, Sabotage, HiredBlade, Revenge }
    public enum PlotStage { Preparing, Ready, Done, Foiled, Abandoned }
}

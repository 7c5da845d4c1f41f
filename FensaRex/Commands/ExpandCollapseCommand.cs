/*
 * Toggles the expanded state of a StudyModel or, for any other parameter, of a Trial; a parameter
 * of neither type makes the Trial cast throw.
 */
using FensaRex.DataContext.Models;

namespace FensaRex.Commands
{
    public class ExpandCollapseCommand : CommandBase
    {
        public override void Execute(object parameter)
        {
            if (parameter is StudyModel)
            {
                var studyModel = (StudyModel)parameter;
                studyModel.IsStudyExpanded = !studyModel.IsStudyExpanded;
                return;
            }
            var trial = (Trial)parameter;

            trial.IsExpanded = !trial.IsExpanded;
        }
    }
}

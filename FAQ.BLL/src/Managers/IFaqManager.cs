/*
 * A contract for FAQ sets (add or update, make global, delete, list) and for the view of each
 * webpart.
 */
using System;
using System.Collections.Generic;
using FAQ.BLL.Models.dto;

namespace FAQ.BLL.Managers
{
    public interface IFaqManager
    {
        SetDto AddOrUpdateSet(SetDto model);

        void SetFAQSetAsGlobal(Guid id);

        void DeleteSet(Guid setId);

        IEnumerable<SetDto> GetSets(bool onlyGlobal);

        ViewDto GetView(string webpartId);

        ViewDto AddOrUpdateView(ViewDto model);
    }
}

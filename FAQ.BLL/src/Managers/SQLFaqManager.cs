/*
 * Stores FAQ sets, their categories and questions, and the views that bind a webpart to a set, in
 * a SQL database through Entity Framework contexts opened per call. Sets are written whole: an
 * update deletes every category row and rebuilds categories and questions from the DTO with fresh
 * ids, so DTO ids do not survive a save. Reads of a view go through ICacheManager under a key
 * built from the webpart id. Every method that changes a set or view removes the cached entries of
 * the views it affects. A view either points at a shared global set or owns a private set, which
 * is created with the view and deleted when the view is updated.
 */
using FAQ.BLL.Models.dto;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.Entity;
using Briretro.BLL.Managers;
using Microsoft.WindowsAzure.Storage.Table;
using Microsoft.WindowsAzure.Storage.Table.Queryable;
using System.Linq.Expressions;
using Briretro.DAL.EF.DAL;

namespace FAQ.BLL.Managers
{
    public class SQLFaqManager : IFaqManager
    {
        /// <summary>
        /// Prefix of a view's cache key; the full key is this plus the webpart id, e.g. "Faq:View:"
        /// + "wp1" gives "Faq:View:wp1".
        /// </summary>
        private const string ViewCacheKey = "Faq:View:";
        private readonly ICacheManager _cacheManager;

        public SQLFaqManager(ICacheManager cacheManager)
        {
            _cacheManager = cacheManager;
        }

        /// <summary>
        /// Inserts when the id is Guid.Empty or matches no stored set, and otherwise replaces the
        /// stored set's content. On insert, AddNewSet writes a new Guid into model.Id, so the
        /// returned model carries the stored id. It also gains a root category if it had none.
        /// </summary>
        public SetDto AddOrUpdateSet(SetDto model)
        {
            using (MeldeviaContainer db = new MeldeviaContainer())
            {
                if (model.Id == Guid.Empty) 
                {
                    AddNewSet(model, db);
                }
                else 
                {
                    // FAQ_View is included so UpdateSet can clear the cache entry of each view
                    // using the set.
                    FAQ_Set dbModel = db.FAQ_Set.Include(m => m.FAQ_View).FirstOrDefault(x => x.Id == model.Id);
                    if (dbModel == null) {
                        AddNewSet(model, db);
                    }else{
                        UpdateSet(model, db, dbModel);
                    }
                }
                return model;
            }
        }

        /// <summary>
        /// Marks the set global and switches each view bound to it to UseGlobalSet, dropping each
        /// view's cached entry; all changes are saved in one SaveChanges at the end.
        /// </summary>
        public void SetFAQSetAsGlobal(Guid id) {
            using (MeldeviaContainer db = new MeldeviaContainer())
            {
                db.FAQ_Set.FirstOrDefault(f => f.Id == id).IsGlobal = true;
                foreach(FAQ_View faqView in db.FAQ_View.Where(v => v.FAQ_Set.Id == id))
                {
                    faqView.UseGlobalSet = true;
                    _cacheManager.Remove(ViewCacheKey + faqView.WebpartId);
                }
                db.SaveChanges();
            }
        }

        /// <summary>
        /// IsGlobal must match the stored value, otherwise this throws before anything changes.
        /// Categories are not edited in place: every existing category is removed and the list is
        /// rebuilt from the DTO, so category and question ids are regenerated on each update.
        /// </summary>
        private void UpdateSet(SetDto model, MeldeviaContainer db, FAQ_Set dbModel)
        {
            if (dbModel.IsGlobal != model.IsGlobal)
            {
                throw new Exception("IsGlobal cannot be changed with update");
            }
            dbModel.Title = model.Title;
            foreach (FAQ_Category dbFaqCategory in dbModel.FAQ_Category.ToList())
                db.FAQ_Category.Remove(dbFaqCategory);
            dbModel.FAQ_Category = GenerateCategoryList(model, dbModel).ToList();

            // Every view showing this set may hold a cached copy of it, so each entry is dropped.
            foreach (FAQ_View dbFaqView in dbModel.FAQ_View.ToList())
                _cacheManager.Remove(ViewCacheKey + dbFaqView.WebpartId);

            db.SaveChanges();
        }

        /// <summary>
        /// Saves through its own new context rather than db, so the set is committed when this
        /// returns and a later query on the caller's context can find it by id.
        /// </summary>
        private void AddNewSet(SetDto model, MeldeviaContainer db)
        {
            using (MeldeviaContainer dbContainer = new MeldeviaContainer())
            {
                // A new id is assigned even when the DTO already had one, and it is written back
                // so callers see it.
                model.Id = Guid.NewGuid();
                FAQ_Set dbSet = new FAQ_Set()
                {
                    Id = model.Id,
                    IsGlobal = model.IsGlobal,
                    Title = model.Title,
                };
                dbSet.FAQ_Category = GenerateCategoryList(model, dbSet).ToList();
                dbContainer.FAQ_Set.Add(dbSet);
                dbContainer.SaveChanges();
            }
        }

        /// <summary>
        /// Turns the DTO categories into entity rows and ensures at least one root category. If
        /// none is marked root, a category titled "root" is placed first in model.Categories, which
        /// also changes the caller's DTO. Order comes from list position, not from the DTO's Order
        /// field: for [A, B] with no root, the result is root=0, A=1, B=2. Question order likewise
        /// comes from position within its category.
        /// </summary>
        private IEnumerable<FAQ_Category> GenerateCategoryList(SetDto model, FAQ_Set dbSet)
        {
            int index = model.Categories.FindIndex(x => x.IsRoot);
            CategoryDto rootCategory = null;
            if (index == -1)
            {
                rootCategory = new CategoryDto
                {
                    IsRoot = true,
                    Title = "root",
                    Order = 0,
                    PictureUrl = "",
                    ShowShowAllButton = false,
                    Questions = new List<QuestionDto>(),
                    Id = Guid.NewGuid()
                };
                // Add on an empty list and Insert at 0 both leave the root first.
                if (model.Categories.Count == 0)
                {
                    model.Categories.Add(rootCategory);
                }
                else
                {
                    model.Categories.Insert(0, rootCategory);
                }
            }
            // A null title becomes "root" for a root category and "" otherwise, because appending
            // string.Empty turns null into "". Null question text and answers become "".
            // ModernIcon is stored as a JSON string, or as "" when absent, which GetSet turns back
            // into null.
            return model.Categories.Select(x => new FAQ_Category
            {
                FAQ_Set = dbSet,
                Id = Guid.NewGuid(),
                IsRoot = x.IsRoot,
                PictureUrl = x.PictureUrl,
                Title = x.Title == null && x.IsRoot ? "root" : x.Title + string.Empty,
                Order = model.Categories.IndexOf(x),
                FAQ_Question = x.Questions.Select(q => new FAQ_Question()
                {
                    Question = q.Question != null ? q.Question : "",
                    Answer = q.Answer != null ? q.Answer : "",
                    Icon = q.Icon,
                    ModernIcon = q.ModernIcon != null ? JsonConvert.SerializeObject(q.ModernIcon) : "",
                    Id = Guid.NewGuid(),
                    IsTopFAQ = q.IsTopFAQ,
                    Order = x.Questions.IndexOf(q)
                }).ToList()
            }).ToList();
        }

        /// <summary>
        /// Clears the cache of every view showing the set before removing it; an unknown id changes
        /// nothing.
        /// </summary>
        public void DeleteSet(Guid setId)
        {
            using (MeldeviaContainer db = new MeldeviaContainer())
            {
                FAQ_Set dbModel = db.FAQ_Set.Include(m => m.FAQ_View).FirstOrDefault(x => x.Id == setId);
                if (dbModel != null)
                {
                    foreach (FAQ_View dbFaqView in dbModel.FAQ_View.ToList())
                        _cacheManager.Remove(ViewCacheKey + dbFaqView.WebpartId);
                    db.FAQ_Set.Remove(dbModel);
                }

                db.SaveChanges();
            }
        }

        /// <summary>
        /// Loads a set with its categories and questions in one eager query and maps it to a
        /// SetDto, or returns null when the id is unknown. Categories and questions are sorted by
        /// their stored Order.
        /// </summary>
        private SetDto GetSet(Guid setId)
        {
            using (MeldeviaContainer db = new MeldeviaContainer())
            {
                SetDto dto = null;
                FAQ_Set dbModel = db.FAQ_Set.Include(s => s.FAQ_Category).Include(s => s.FAQ_Category.Select(c => c.FAQ_Question)).FirstOrDefault(x => x.Id == setId);
                if (dbModel != null)
                {
                    dto = new SetDto()
                    {
                        Title = dbModel.Title,
                        Id = dbModel.Id,
                        IsGlobal = dbModel.IsGlobal,
                        Categories = dbModel.FAQ_Category.Select(c =>
                        {
                            var categoryDto = new CategoryDto
                            {
                                Id = c.Id,
                                IsRoot = c.IsRoot,
                                PictureUrl = c.PictureUrl,
                                Title = c.Title,
                                Order = c.Order,
                            };
                            categoryDto.Questions = c.FAQ_Question.Select(q => new QuestionDto()
                            {
                                Answer = q.Answer,
                                Question = q.Question,
                                Icon = q.Icon,
                                ModernIcon = String.IsNullOrEmpty(q.ModernIcon) ? null : JsonConvert.DeserializeObject<IconDto>(q.ModernIcon),
                                Id = q.Id,
                                IsTopFAQ = q.IsTopFAQ,
                                Order = q.Order,
                            }).OrderBy(g => g.Order).ToList();
                            // The "show all" button is shown when the category has at least one
                            // question that is not a top FAQ.
                            categoryDto.ShowShowAllButton = c.FAQ_Question.FirstOrDefault(x => !x.IsTopFAQ) != null;
                            return categoryDto;
                        }).OrderBy(x => x.Order).ToList()
                    };

                }
                return dto;
            }
        }

        /// <summary>
        /// Returns all sets, or only global ones, sorted by title, with categories and questions
        /// mapped as in GetSet.
        /// </summary>
        public IEnumerable<SetDto> GetSets(bool onlyGlobal)
        {
            using (var dbContainer = new MeldeviaContainer())
            {
                // Typed as IEnumerable, so the Select below runs in memory instead of being
                // translated to SQL, which lets it use a statement lambda and JsonConvert. ToList
                // materializes the result before the context is disposed.
                IEnumerable<FAQ_Set> query = null;
                if (onlyGlobal)
                {
                    query = dbContainer.FAQ_Set.Where(x => x.IsGlobal);
                }
                else
                {
                    query = dbContainer.FAQ_Set;
                }

                return query.Select(x => new SetDto()
                {
                    Title = x.Title,
                    Id = x.Id,
                    IsGlobal = x.IsGlobal,
                    Categories = x.FAQ_Category.Select(c =>
                    {
                        var dto = new CategoryDto
                        {
                            Id = c.Id,
                            IsRoot = c.IsRoot,
                            PictureUrl = c.PictureUrl,
                            Title = c.Title
                        };
                        dto.Questions = c.FAQ_Question.Select(q => new QuestionDto
                        {
                            Answer = q.Answer,
                            Question = q.Question,
                            Icon = q.Icon,
                            ModernIcon = String.IsNullOrEmpty(q.ModernIcon) ? null : JsonConvert.DeserializeObject<IconDto>(q.ModernIcon),
                            Id = q.Id,
                            IsTopFAQ = q.IsTopFAQ,
                            Order = q.Order
                        }).OrderBy(g => g.Order).ToList();
                        dto.ShowShowAllButton = c.FAQ_Question.FirstOrDefault(d => !d.IsTopFAQ) != null;
                        dto.Order = c.Order;
                        return dto;
                    }).OrderBy(f => f.Order).ToList()
                }).OrderBy(f => f.Title).ToList();
            }
        }

        /// <summary>
        /// Builds the view DTO with its set and caches it for CacheDuration.Long under ViewCacheKey
        /// plus the webpart id. Write methods remove that key when the view or its set changes.
        /// Returns null when no view has this webpart id or when its set is gone.
        /// </summary>
        public ViewDto GetView(string webpartId)
        {
            return _cacheManager.ExecuteCached(() =>
            {
                ViewDto dto = null;
                Guid setId = Guid.Empty;
                using (MeldeviaContainer db = new MeldeviaContainer())
                {
                    FAQ_View dbView = db.FAQ_View.Include(w => w.FAQ_Set).FirstOrDefault(c => c.WebpartId == webpartId);
                    if (dbView != null)
                    {

                        dto = new ViewDto()
                        {
                            Id = dbView.Id,
                            UseGlobalSet = dbView.UseGlobalSet,
                            WebpartId = dbView.WebpartId
                        };
                        // Only the set id is kept here; GetSet loads the set in its own context
                        // after this one is closed.
                        setId = dbView.FAQ_Set.Id;
                    }
                }
                if (dto != null)
                {
                    SetDto faqSet = GetSet(setId);
                    if (faqSet == null)
                        return null;
                    dto.FaqSet = faqSet;
                }
                return dto;

            }, CacheDuration.Long, ViewCacheKey + webpartId);
        }

        /// <summary>
        /// Matches on WebpartId, not Id: an unknown webpart id creates a view, and a known one is
        /// updated. model.FaqSet must not be null on either path, since its Id is read to attach
        /// the set.
        /// </summary>
        public ViewDto AddOrUpdateView(ViewDto model)
        {
            using (MeldeviaContainer db = new MeldeviaContainer())
            {
                FAQ_View dbModel = db.FAQ_View.FirstOrDefault(x => x.WebpartId == model.WebpartId);
                if (dbModel == null) {
                    AddNewView(model, db);
                }else{
                    UpdateView(model, db, dbModel);
                }
                return model;
            }
        }

        /// <summary>
        /// Deletes the view's old set first if it was private. When the view no longer uses a
        /// global set, a new private set is created from model.FaqSet. The view is then pointed at
        /// the set whose id is model.FaqSet.Id, which is either the new set or the chosen global
        /// one. The cache entry is removed after saving.
        /// </summary>
        private void UpdateView(ViewDto model, MeldeviaContainer db, FAQ_View dbModel)
        {
            dbModel.UseGlobalSet = model.UseGlobalSet;
            dbModel.WebpartId = model.WebpartId;
            dbModel.LastUpdated = DateTime.UtcNow;
            dbModel.PageUrl = model.PageUrl;
            FAQ_Set oldSet = dbModel.FAQ_Set;
            if (!oldSet.IsGlobal)
            {
                DeleteSet(oldSet.Id);
            }

            if (!model.UseGlobalSet)
            {
                // Forced to false so a view's own set is never created as global, whatever the DTO
                // says.
                model.FaqSet.IsGlobal = false;
                model.Id = dbModel.Id;
                AddNewSet(model.FaqSet, db);
            }
            dbModel.FAQ_Set = db.FAQ_Set.FirstOrDefault(x => x.Id == model.FaqSet.Id);

            if (!oldSet.IsGlobal)
                db.FAQ_View.Add(dbModel);

            db.SaveChanges();
            _cacheManager.Remove(ViewCacheKey + model.WebpartId);
        }

        /// <summary>
        /// Creates the view with a new id. Like UpdateView, it creates a private set from
        /// model.FaqSet unless UseGlobalSet is set, then links the set by model.FaqSet.Id before
        /// saving.
        /// </summary>
        private void AddNewView(ViewDto model, MeldeviaContainer db)
        {
            FAQ_View dbModel = new FAQ_View
            {
                Id = Guid.NewGuid(),
                UseGlobalSet = model.UseGlobalSet,
                WebpartId = model.WebpartId,
                LastUpdated = DateTime.UtcNow,
                PageUrl = model.PageUrl
            };

            if (!model.UseGlobalSet)
            {
                model.FaqSet.IsGlobal = false;
                AddNewSet(model.FaqSet, db);
            }

            // AddNewSet saved the new set through its own context, so this query finds it in the
            // database.
            dbModel.FAQ_Set = db.FAQ_Set.FirstOrDefault(x => x.Id == model.FaqSet.Id);
            db.FAQ_View.Add(dbModel);
            db.SaveChanges();
            _cacheManager.Remove(ViewCacheKey + model.WebpartId);
        }
    }
}

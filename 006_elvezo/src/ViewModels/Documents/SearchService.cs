/*
 * Turns a database query into an observable stream of view models through one lazily created
 * shared instance. Each subscription enumerates the query synchronously and wraps every row in a
 * SoundViewModel. It then reports completion, or on the first exception reports that error and
 * stops.
 */
using elvezo.Database.Domain.Entities;
using elvezo.Extensions;
using System;
using System.Linq;
using System.Reactive.Disposables;
using System.Reactive.Linq;

namespace elvezo.ViewModels.Documents
{
    public class SearchService
    {
        private static SearchService? _Inst = null;

        public static SearchService Instance
        {
            get
            {
                if (_Inst == null)
                {
                    _Inst = new SearchService();
                }

                return _Inst;
            }
        }

        public IObservable<SoundViewModel> GetSearchRecords(IQueryable<Sound> data)
        {
            return Observable.Create<SoundViewModel>(obs =>
            {
                try
                {
                    foreach (var row in data)
                    {
                        obs.OnNext(new SoundViewModel(row));
                    }

                    obs.OnCompleted();
                }
                catch (Exception ex)
                {
                    obs.OnError(ex);
                }

                // Enumeration has already finished by this point, so there is nothing left to
                // cancel and an empty disposable is returned.
                return Disposable.Empty;
            });
        }
    }
}

/*
 * Wraps one CategoryBucket for binding, passing its name and count straight through. Only the
 * checked flag is stored here, and it raises PropertyChanged only when the value really changes.
 */
namespace RevitElementAudit
{
	using System.ComponentModel;
	using App.Strings;
	using AlraDex.Worksets.Services;

	/// <summary>View model for one group of worksets. Display only apart from <see cref="IsChecked"/>.</summary>
	public class WorksetBucketItem : INotifyPropertyChanged
	{
		private bool _isChecked;

		public override string ToString()
		{
			// A null bucket name becomes an empty string, so a list that shows ToString never gets
			// null.
			return Name ?? string.Empty;
		}

		public WorksetBucketItem(CategoryBucket Bucket)
		{
			this.Bucket = Bucket;
		}

		public CategoryBucket Bucket { get; }

		public string Name => Bucket.Name;

		public int Count => Bucket.Count;

		/// <summary>
		/// The count is read live from the bucket, and nothing here raises a change event for Name,
		/// Count or CountText.
		/// </summary>
		public string CountText => StringTable.StringValue51() + Bucket.Count;

		public bool IsChecked
		{
			get => _isChecked;
			set
			{
				// Setting the same value again raises no event.
				if (_isChecked != value)
				{
					_isChecked = value;
					OnPropertyChanged(StringTable.StringValue52());
				}
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		private void OnPropertyChanged(string propertyName)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}
	}
}

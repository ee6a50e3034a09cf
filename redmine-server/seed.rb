# Prepares the local Redmine for the library's tests and example; safe to run again.
# Run with: bin/rails runner -e production seed.rb (from /usr/share/redmine)
Setting.rest_api_enabled = '1'

admin = User.find_by_login('admin')
admin.password = admin.password_confirmation = 'redmine-admin'
admin.must_change_passwd = false
admin.save!

project = Project.find_by_identifier('demo') || Project.new(name: 'Demo', identifier: 'demo')
project.trackers = Tracker.all
project.save!
project.issue_categories.find_or_create_by!(name: 'Backend')
project.versions.find_or_create_by!(name: '1.0')
# Admin, a group, and more members than the server's page of 25.
principals = [admin, Group.find_by_lastname('Reviewers') || Group.create!(lastname: 'Reviewers')]
(1..25).each do |i|
  principals << (User.find_by_login("member#{i}") ||
                 User.create!(login: "member#{i}", firstname: 'Member', lastname: i.to_s, mail: "member#{i}@example.com"))
end
principals.each do |principal|
  unless Member.exists?(project_id: project.id, user_id: principal.id)
    Member.create!(project: project, principal: principal, roles: [Role.givable.first])
  end
end

IssueCustomField.find_or_create_by!(name: 'Severity') do |field|
  field.field_format = 'list'
  field.possible_values = %w[Low Medium High]
  field.is_for_all = true
  field.trackers = Tracker.all
end
IssueCustomField.find_or_create_by!(name: 'Note') do |field|
  field.field_format = 'string'
  field.is_for_all = true
  field.trackers = Tracker.all
end

# More than one page (100) of projects, and of issues in project page-1, for the paging tests.
(1..100).each do |i|
  Project.find_by_identifier("page-#{i}") || Project.create!(name: "Page #{i}", identifier: "page-#{i}")
end
paging = Project.find_by_identifier('page-1')
(paging.issues.count + 1..101).each do |i|
  Issue.create!(project: paging, tracker: paging.trackers.first, author: admin, subject: "Page #{i}")
end

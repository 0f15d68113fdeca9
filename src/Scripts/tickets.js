// Shared by the ticket pages: ticket lists, a ticket's conversation, and the new ticket and reply forms.
var uploadsUrl = '/Uploads/TicketFiles/';

function esc(s) {
    return $('<div>').text(s == null ? '' : String(s)).html();
}

function fillSelect($select, list, value, text) {
    $select.html($.map(list, function (x) { return '<option value="' + esc(x[value]) + '">' + esc(x[text]) + '</option>'; }).join(''));
}

// A table of tickets, pageSize a page, each opening viewUrl + ticket_id.
function showTickets($target, list, viewUrl, pageSize) {
    pageSize = pageSize > 0 ? pageSize : 10;
    var page = 0, pages = Math.ceil(list.length / pageSize);
    function draw() {
        var rows = $.map(list.slice(page * pageSize, (page + 1) * pageSize), function (t) {
            return '<tr><td><a href="' + viewUrl + t.ticket_id + '">#' + t.ticket_id + '</a></td><td>' + esc(t.subject) + '</td><td>' +
                esc(t.requester_name || t.requester) + '</td><td>' + esc(t.assignee_name || t.assignee) + '</td><td>' + esc(t.status_name) +
                '</td><td>' + esc(t.priority_name) + '</td><td>' + esc(t.brand_name) + '</td><td>' + esc(t.created) + '</td></tr>';
        }).join('');
        var pager = '';
        for (var i = 0; pages > 1 && i < pages; i++) pager += '<button type="button" data-page="' + i + '"' + (i == page ? ' disabled' : '') + '>' + (i + 1) + '</button>';
        $target.html(list.length == 0 ? '<p>No tickets.</p>' : '<table><tr><th>#</th><th>Subject</th><th>Requester</th><th>Assignee</th><th>Status</th>' +
            '<th>Priority</th><th>Brand</th><th>Created</th></tr>' + rows + '</table>' + pager);
        $target.find('button[data-page]').on('click', function () { page = +$(this).data('page'); draw(); });
    }
    draw();
}

// Counts by status: [{status_id, type, count}], each linking to link(status) when given.
function showCounts($target, counts, link) {
    $target.html($.map(counts, function (c) {
        var text = esc(c.type) + ': ' + c.count;
        return '<span class="count">' + (link ? '<a href="' + link(c) + '">' + text + '</a>' : text) + '</span> ';
    }).join(''));
}

// The ticket from ViewTicketDetail's result sets [TicketMain, TicketDetail, TicketFiles, TicketReply].
function showTicket($target, data, showInternal) {
    var t = data[0][0];
    if (!t) { $target.html('<p>Ticket not found.</p>'); return []; }
    var messages = data[1].concat(data[3].filter(function (r) { return showInternal || r.is_internalreply == 0; }));
    var html = '<h3>#' + t.ticket_id + ' ' + esc(t.subject) + '</h3><p>Status: ' + esc(t.status_name) + ' | Priority: ' + esc(t.priority_name) +
        ' | Brand: ' + esc(t.brand_name) + ' | Requester: ' + esc(t.requester_name) + ' &lt;' + esc(t.requester) + '&gt; | Assignee: ' +
        esc(t.assignee_name) + ' &lt;' + esc(t.assignee) + '&gt; | CC: ' + esc(t.ccs) + ' | Created: ' + esc(t.created) + '</p>';
    $.each(messages, function (i, m) {
        var files = $.map(data[2].filter(function (f) { return f.reply_id == m.reply_id; }), function (f) {
            return '<a href="' + uploadsUrl + encodeURIComponent(f.fileuniqueid + '$@$' + f.filename) + '">' + esc(f.filename) + '</a>';
        }).join(' ');
        html += '<div class="message"><p><b>' + esc(m.user_name) + '</b> ' + esc(m.created) + (m.is_internalreply == 1 ? ' (internal)' : '') +
            (m.status_name ? ' [' + esc(m.status_name) + ']' : '') + '</p><pre>' + esc(m.comment) + '</pre>' + (files ? '<p>Files: ' + files + '</p>' : '') + '</div>';
    });
    $target.html(html);
    return messages;
}

// Fills a ticket form from ticketdata's result sets [Assignee, Priority, Brand, Buttons]; a button for each status submits it.
function ticketForm($form, data, onSubmit) {
    fillSelect($form.find('[name=assignee]'), data[0], 'user_id', 'user_name');
    fillSelect($form.find('[name=priority]'), data[1], 'priority_id', 'priority_name');
    fillSelect($form.find('[name=brand]'), data[2], 'brand_id', 'brand_name');
    $form.find('.buttons').html($.map(data[3], function (b) {
        return '<button type="button" data-status="' + b.status_id + '">Submit as ' + esc(b.status_name) + '</button>';
    }).join(' '));
    $form.find('.buttons button').on('click', function () { onSubmit(String($(this).data('status'))); });
}

// Uploads the form's files (if any) to uploadUrl, then calls done with attached_files as JSON (placeholder row first).
function uploadFiles($form, uploadUrl, done) {
    var files = $form.find('[name=files]')[0].files, rows = [{ filename: '0', fileuniqueid: '0' }];
    if (files.length == 0) { done(JSON.stringify(rows)); return; }
    var body = new FormData();
    $.each(files, function (i, f) { body.append('file' + i, f); });
    $.ajax({ url: uploadUrl, type: 'POST', data: body, processData: false, contentType: false }).done(function (r) {
        done(JSON.stringify(rows.concat(r)));
    });
}

// The earlier comments, as UpdateTicket's arrPrevcomments (placeholder row first).
function previousComments(messages) {
    return JSON.stringify([{ user_id: '0', created: '0', comment: '0', user_name: '0', is_internalreply: '0' }].concat($.map(messages, function (m) {
        return { user_id: m.user_id, created: m.created, comment: m.comment, user_name: m.user_name, is_internalreply: String(m.is_internalreply) };
    })));
}

// The new ticket page: ticketdata (GET or POST) fills the form; SaveTicket's answer r gives the next page, next(r).
function newTicketPage(urls, method, next) {
    var $form = $('#ticket');
    $.ajax({ url: urls.data, type: method, dataType: 'json' }).done(function (d) {
        ticketForm($form, d, function (status) {
            uploadFiles($form, urls.upload, function (files) {
                $.post(urls.save, $form.serialize() + '&' + $.param({ ticket_id: 0, laststatus: status, attached_files: files }), function (r) {
                    location.href = next(r);
                });
            });
        });
    });
}

// A ticket's page: its conversation, and the reply form to UpdateTicket, whose answer r gives the next page, next(r, ticket).
function ticketPage(urls, detail, method, next) {
    var $form = $('#ticket');
    $.getJSON(urls.detail, detail, function (data) {
        var messages = showTicket($('#detail'), data, true), t = data[0][0];
        $.ajax({ url: urls.data, type: method, dataType: 'json' }).done(function (d) {
            // The ticket's assignee stays choosable when the replier may not assign to them, so a reply keeps it.
            if (t.assignee && !d[0].some(function (a) { return a.user_id == t.assignee; })) d[0].unshift({ user_id: t.assignee, user_name: t.assignee_name });
            ticketForm($form, d, function (status) {
                uploadFiles($form, urls.upload, function (files) {
                    $.post(urls.update, $form.serialize() + '&' + $.param({ ticket_id: t.ticket_id, subject: t.subject, laststatus: status, attached_files: files, arrPrevcomments: previousComments(messages) }), function (r) {
                        location.href = next(r, t);
                    });
                });
            });
            $form.find('[name=assignee]').val(t.assignee);
            $form.find('[name=priority]').val(t.priority);
            $form.find('[name=ccs]').val(t.ccs);
        });
    });
}
